// Stand-in for MicroPlumberd's aggregates, event handlers, attributes and faults, over the
// in-memory store in EventStore.cs: all events are lost at restart.
namespace MicroPlumberd;

[AttributeUsage(AttributeTargets.Class)]
public sealed class AggregateAttribute : Attribute;

/// <summary>The category of the streams an event or aggregate is written to.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OutputStreamAttribute(string name) : Attribute
{
    public string Name { get; } = name;
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class EventHandlerAttribute : Attribute;

[AttributeUsage(AttributeTargets.Class)]
public sealed class CommandHandlerAttribute : Attribute;

[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class AcceptedTypeAttribute(Type type) : Attribute
{
    public Type Type { get; } = type;
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class ThrowsFaultExceptionAttribute<T> : Attribute;

/// <summary>A fault a command handler declares; it reaches the sender of the command unchanged.</summary>
public class FaultException<T>(string message, T data, int code) : Exception(message)
{
    public new T Data { get; } = data;
    public int Code { get; } = code;
}

/// <summary>The event types a handler or aggregate takes.</summary>
public interface ITypeRegister
{
    static abstract IEnumerable<Type> Types { get; }
}

public interface IEventHandler
{
    Task Handle(Metadata m, object ev);
}

public interface IAggregate
{
    object Id { get; }
    /// <summary>Position of the last event folded in; -1 for a new stream.</summary>
    long Version { get; }
    IReadOnlyList<object> PendingEvents { get; }
    void Rehydrate(IEnumerable<object> history);
    void AckCommitted();
}

public abstract class AggregateBase<TId, TState> : IAggregate where TState : new()
{
    private readonly List<object> _pending = [];

    protected AggregateBase(TId id) => Id = id;

    public TId Id { get; }
    object IAggregate.Id => Id!;
    public long Version { get; private set; } = -1;
    protected TState State { get; private set; } = new();
    public bool HasPendingChanges => _pending.Count > 0;
    public IReadOnlyList<object> PendingEvents => _pending;

    protected abstract TState Given(TState state, object ev);

    /// <summary>Folds the event into the state at once and keeps it for SaveChanges.</summary>
    protected void AppendPendingChange(object ev)
    {
        State = Given(State, ev);
        _pending.Add(ev);
    }

    public void Rehydrate(IEnumerable<object> history)
    {
        foreach (var ev in history)
        {
            State = Given(State, ev);
            Version++;
        }
    }

    public void AckCommitted()
    {
        Version += _pending.Count;
        _pending.Clear();
    }
}
