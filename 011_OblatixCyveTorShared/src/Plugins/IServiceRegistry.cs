namespace Oblatix.CyveTor.Shared.Plugins
{
    /// <summary>
    /// Lets a plug-in add services to the application's container.
    /// </summary>
    public interface IServiceRegistry
    {
        void RegisterInstance<T>(T instance) where T : class;

        /// <summary>
        /// Registers T as a single instance built by the container.
        /// </summary>
        void RegisterInstance<T>() where T : class;
    }
}
