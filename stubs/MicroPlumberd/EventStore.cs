// Stand-in for MicroPlumberd's event store over a KurrentDB server, which can't be had here.
// It keeps every stream in this process's memory only: all its events are lost at restart.
using System.Reflection;
using KurrentDB.Client;
using Microsoft.Extensions.Logging;

namespace KurrentDB.Client
{
    /// <summary>The expected state of a stream on append; the stand-in knows only Any.</summary>
    public readonly struct StreamState
    {
        public static readonly StreamState Any = default;
    }

    /// <summary>Thrown by SaveChanges when the stream moved on since the aggregate was read.</summary>
    public class WrongExpectedVersionException(string streamName, long expected, long actual)
        : Exception($"Stream '{streamName}' is at version {actual}, not the expected {expected}.");
}

namespace MicroPlumberd
{
    /// <summary>Where an event came from: its stream and its position in that stream (from 0).</summary>
    public sealed class Metadata(string sourceStreamId, long sourceStreamPosition)
    {
        public string SourceStreamId { get; } = sourceStreamId;
        public long SourceStreamPosition { get; } = sourceStreamPosition;

        /// <summary>The id after the stream's category: "Booking-{id}" gives the booking's id.</summary>
        public T StreamId<T>() where T : IParsable<T> =>
            T.Parse(SourceStreamId[(SourceStreamId.IndexOf('-') + 1)..], null);
    }

    /// <summary>Where a subscription starts: Start, End (new events only) or End - n (the last n existing ones).</summary>
    public readonly struct FromRelativeStreamPosition
    {
        private readonly bool _fromEnd;
        private readonly int _back;
        private FromRelativeStreamPosition(bool fromEnd, int back) { _fromEnd = fromEnd; _back = back; }

        public static readonly FromRelativeStreamPosition Start = default;
        public static readonly FromRelativeStreamPosition End = new(true, 0);
        public static FromRelativeStreamPosition operator -(FromRelativeStreamPosition p, int n) => new(p._fromEnd, p._back + n);

        /// <summary>The index in the log of the first event to hand to a subscriber of these types.</summary>
        internal int IndexIn(IReadOnlyList<object> log, ISet<Type> types)
        {
            if (!_fromEnd) return 0;
            var index = log.Count;
            for (var left = _back; left > 0 && index > 0;)
                if (types.Contains(log[--index].GetType())) left--;
            return index;
        }
    }

    public interface IPlumberInstance
    {
        Task AppendEvents(string streamId, StreamState state, IEnumerable<object> events, object? metadata = null, CancellationToken token = default);
        Task AppendEvents(string streamId, StreamState state, params object[] events);
        /// <summary>Appends to "{OutputStream of the event's type}-{id}".</summary>
        Task AppendEvent(object evt, object id, object? metadata = null, CancellationToken token = default);
        IAsyncEnumerable<(T, Metadata)> ReadEventsOfType<T>(string streamId, CancellationToken token = default);
        /// <summary>Builds the aggregate with its static Empty(id) and folds its stream into it.</summary>
        Task<T> Get<T>(object id) where T : IAggregate;
        /// <summary>Appends the aggregate's pending events if its stream is still at the version it read.</summary>
        Task SaveChanges(IAggregate aggregate, CancellationToken token = default);
    }

    /// <summary>
    /// The in-memory store. Each append hands its events to the subscribed handlers, one event at a
    /// time in append order, before it returns; events a handler appends meanwhile are handed on by
    /// the same loop once that handler has returned.
    /// </summary>
    public sealed class PlumberInstance(ILogger<PlumberInstance> logger) : IPlumberInstance
    {
        private sealed record Recorded(object Event, Metadata Metadata);
        private sealed class Subscription(IEventHandler handler, ISet<Type> types, int next)
        {
            public IEventHandler Handler { get; } = handler;
            public ISet<Type> Types { get; } = types;
            public int Next { get; set; } = next;
        }

        private readonly Lock _gate = new();
        private readonly List<Recorded> _log = [];
        private readonly Dictionary<string, List<Recorded>> _streams = [];
        private readonly List<Subscription> _subscriptions = [];
        private readonly SemaphoreSlim _delivery = new(1, 1);
        private readonly AsyncLocal<bool> _delivering = new();

        public Task AppendEvents(string streamId, StreamState state, params object[] events) =>
            AppendEvents(streamId, state, events, null);

        public async Task AppendEvents(string streamId, StreamState state, IEnumerable<object> events, object? metadata = null, CancellationToken token = default)
        {
            lock (_gate) Append(streamId, events);
            await DeliverAsync();
        }

        public Task AppendEvent(object evt, object id, object? metadata = null, CancellationToken token = default) =>
            AppendEvents(StreamName(evt.GetType(), id), StreamState.Any, [evt], metadata, token);

        public async IAsyncEnumerable<(T, Metadata)> ReadEventsOfType<T>(string streamId, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken token = default)
        {
            Recorded[] stream;
            lock (_gate) stream = [.. StreamOf(streamId)];
            foreach (var r in stream)
                if (r.Event is T e) yield return (e, r.Metadata);
            await Task.CompletedTask;
        }

        public Task<T> Get<T>(object id) where T : IAggregate
        {
            var empty = typeof(T).GetMethod("Empty", BindingFlags.Public | BindingFlags.Static, [typeof(object)])
                ?? throw new InvalidOperationException($"{typeof(T).Name} has no static Empty(object id).");
            var aggregate = (T)empty.Invoke(null, [id])!;
            Recorded[] stream;
            lock (_gate) stream = [.. StreamOf(StreamName(typeof(T), id))];
            aggregate.Rehydrate(stream.Select(r => r.Event));
            return Task.FromResult(aggregate);
        }

        public async Task SaveChanges(IAggregate aggregate, CancellationToken token = default)
        {
            var name = StreamName(aggregate.GetType(), aggregate.Id);
            lock (_gate)
            {
                var actual = StreamOf(name).Count - 1;
                if (actual != aggregate.Version)
                    throw new WrongExpectedVersionException(name, aggregate.Version, actual);
                Append(name, aggregate.PendingEvents);
                aggregate.AckCommitted();
            }
            await DeliverAsync();
        }

        /// <summary>Hands the handler every event of its types from <paramref name="start"/> on.</summary>
        internal async Task Subscribe(IEventHandler handler, IEnumerable<Type> types, FromRelativeStreamPosition start)
        {
            var set = types.ToHashSet();
            lock (_gate) _subscriptions.Add(new Subscription(handler, set, start.IndexIn(_log.Select(r => r.Event).ToList(), set)));
            await DeliverAsync();
        }

        private static string StreamName(Type type, object id) =>
            $"{type.GetCustomAttribute<OutputStreamAttribute>()?.Name ?? type.Name}-{id}";

        private List<Recorded> StreamOf(string streamId) =>
            _streams.TryGetValue(streamId, out var stream) ? stream : _streams[streamId] = [];

        private void Append(string streamId, IEnumerable<object> events)
        {
            var stream = StreamOf(streamId);
            foreach (var e in events.ToList())
            {
                var recorded = new Recorded(e, new Metadata(streamId, stream.Count));
                stream.Add(recorded);
                _log.Add(recorded);
            }
        }

        private async Task DeliverAsync()
        {
            // An append made by a handler is delivered by the loop that runs that handler.
            if (_delivering.Value) return;
            await _delivery.WaitAsync();
            _delivering.Value = true;
            try
            {
                while (NextDelivery() is var (subscription, recorded))
                {
                    try
                    {
                        await subscription.Handler.Handle(recorded.Metadata, recorded.Event);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "{Handler} failed on {Event} from {Stream}",
                            subscription.Handler.GetType().Name, recorded.Event.GetType().Name, recorded.Metadata.SourceStreamId);
                    }
                }
            }
            finally
            {
                _delivering.Value = false;
                _delivery.Release();
            }
        }

        /// <summary>The oldest event some subscriber has not been handed yet.</summary>
        private (Subscription, Recorded)? NextDelivery()
        {
            lock (_gate)
            {
                Subscription? next = null;
                foreach (var s in _subscriptions)
                {
                    while (s.Next < _log.Count && !s.Types.Contains(_log[s.Next].Event.GetType())) s.Next++;
                    if (s.Next < _log.Count && (next is null || s.Next < next.Next)) next = s;
                }
                return next is null ? null : (next, _log[next.Next++]);
            }
        }
    }
}
