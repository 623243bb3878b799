namespace Oblatix.CyveTor.Shared
{
    public interface IEventPublisher
    {
        void Publish<TEvent>(TEvent @event);
    }
}
