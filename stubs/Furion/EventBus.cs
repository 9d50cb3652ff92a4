// Stand-in for the Furion event bus: publishes events to the log (no subscriber exists in the project).
using Microsoft.Extensions.Logging;

namespace Furion.EventBus
{
    public interface IEventSource
    {
        string EventId { get; }

        object Payload { get; }
    }

    public class ChannelEventSource : IEventSource
    {
        public ChannelEventSource(string eventId, object payload)
        {
            EventId = eventId;
            Payload = payload;
        }

        public string EventId { get; }

        public object Payload { get; }
    }

    public interface IEventPublisher
    {
        Task PublishAsync(IEventSource eventSource);
    }

    public class LogEventPublisher(ILogger<LogEventPublisher> logger) : IEventPublisher
    {
        /// <summary>
        /// Only logs the event, whereas Furion's publisher queues it for the subscribers of its id.
        /// </summary>
        public Task PublishAsync(IEventSource eventSource)
        {
            logger.LogInformation("Event {EventId}: {Payload}", eventSource.EventId, eventSource.Payload);
            return Task.CompletedTask;
        }
    }
}
