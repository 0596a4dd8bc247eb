// Stand-in for the maker's ZenlerelLib.PublishSubscribe and ZenlerelLib.Workers contracts.
namespace ZenlerelLib.PublishSubscribe
{
    public interface ISubscriber<T>
    {
        Task OnMessageAsync(T message);
    }

    public interface IPublisher<T>
    {
        void Subscribe(ISubscriber<T> subscriber);
        void Unsubscribe(ISubscriber<T> subscriber);
        Task PublishAsync(T message);
    }
}

namespace ZenlerelLib.Workers
{
    public interface IWorker
    {
        bool IsRunning();
        Task StartWorker();
        Task StopWorker();
        Task ConfigChanged();
    }
}
