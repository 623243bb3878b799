namespace CyveTor.Client.Win.Migrator.Infrastructure
{
    /// <summary>
    /// One shared instance of each stateless helper, made on first use.
    /// </summary>
    public static class ObjectGraph
    {
        public static T Resolve<T>() where T : new()
        {
            return Instance<T>.Value;
        }

        private static class Instance<T> where T : new()
        {
            public static readonly T Value = new T();
        }
    }
}
