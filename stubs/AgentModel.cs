// Stand-in for the maker's AgentModel library, which no registry serves: only what this project calls.
using AgentModel.Contract;
using AgentModel.Messages.EventStore;

namespace AgentModel.Contract
{
    public interface IAgent<in T>
    {
        Task Send(T message);
    }

    public interface IEventStore : IAgent<EventStoreCommand>;
}

namespace AgentModel.Messages.EventStore
{
    public record EventStoreCommand(string StreamId);

    public record RemoveEventStream(string StreamId) : EventStoreCommand(StreamId);

    public record AppendSnapshotToStream(string StreamId, object Snapshot) : EventStoreCommand(StreamId);
}

namespace AgentModel
{
    public record LogMessage(string Text);

    /// <summary>
    /// Hands each message to the handler registered for its type, one message at a time. An exception
    /// from a handler goes to the error handler and faults the returned task.
    /// </summary>
    public abstract class BaseReplyAgent<TMessage> : IAgent<TMessage>
    {
        private readonly Dictionary<Type, Func<object, Task<object?>>> _handlers = new();
        private readonly SemaphoreSlim _gate = new(1);
        private readonly IAgent<Exception> _errorHandler;

        protected BaseReplyAgent(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent)
            => _errorHandler = errorHandler;

        protected void RegisterHandler<T>(Action<T> handler)
            => RegisterHandler<T>(message =>
            {
                handler(message);
                return Task.CompletedTask;
            });

        protected void RegisterHandler<T>(Func<T, Task> handler)
            => _handlers[typeof(T)] = async message =>
            {
                await handler((T)message);
                return null;
            };

        protected void RegisterAskHandler<T, TResult>(Func<T, TResult> handler)
            => RegisterAskHandler<T, TResult>(message => Task.FromResult(handler(message)));

        protected void RegisterAskHandler<T, TResult>(Func<T, Task<TResult>> handler)
            => _handlers[typeof(T)] = async message => await handler((T)message);

        public Task Send(TMessage message) => Ask<object?>(message);

        public async Task<TResult> Ask<TResult>(TMessage message)
        {
            await _gate.WaitAsync();
            try
            {
                return (TResult)(await _handlers[message!.GetType()](message))!;
            }
            catch (Exception ex)
            {
                await _errorHandler.Send(ex);
                throw;
            }
            finally
            {
                _gate.Release();
            }
        }
    }

    public abstract class RepositoryAgent<TEntity, TKey>(IAgent<Exception> errorHandler, IAgent<LogMessage>? logAgent)
        : BaseReplyAgent<object>(errorHandler, logAgent);
}

namespace AgentModel.Implementations
{
    /// <summary>An agent that hands each message to a delegate, such as a caller's error handler or log.</summary>
    public sealed class Agent<T>(Func<T, Task> handle) : IAgent<T>
    {
        public Task Send(T message) => handle(message);
    }

    /// <summary>An event store that keeps its named streams in memory.</summary>
    public sealed class InMemoryEventStore : IEventStore
    {
        public Dictionary<string, List<object>> Streams { get; } = new();

        public Task Send(EventStoreCommand command)
        {
            if (command is AppendSnapshotToStream append)
            {
                if (!Streams.TryGetValue(append.StreamId, out var stream))
                {
                    Streams[append.StreamId] = stream = new();
                }
                stream.Add(append.Snapshot);
            }
            else if (command is RemoveEventStream)
            {
                Streams.Remove(command.StreamId);
            }
            return Task.CompletedTask;
        }
    }
}
