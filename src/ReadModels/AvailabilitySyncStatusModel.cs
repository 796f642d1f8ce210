/*
 * Records when the availability check last ran and when a check last reported a change, both taken
 * from AvailabilitySyncChecked events. IsFresh compares the age of the last check with a
 * caller-supplied threshold. For example, a check at 10:00, now 10:04 and a 5-minute threshold
 * gives true. With no check yet, it gives false.
 */
using MicroPlumberd;
using EvraNix.Booking.Events;

namespace EvraNix.Booking.ReadModels;

[EventHandler]
public class AvailabilitySyncStatusModel : IEventHandler, ITypeRegister
{
    private DateTimeOffset? _lastSyncAt;
    private DateTimeOffset? _lastChangeAt;

    public DateTimeOffset? LastSyncAt => _lastSyncAt;
    public DateTimeOffset? LastChangeAt => _lastChangeAt;

    /// <summary>True if the availability check ran within the given threshold.</summary>
    public bool IsFresh(DateTimeOffset now, TimeSpan threshold) =>
        _lastSyncAt is { } synced && (now - synced) <= threshold;

    /// <summary>
    /// Every check moves the last-sync time, but only checks with Changed set move the last-change
    /// time, so LastChangeAt can lag behind LastSyncAt.
    /// </summary>
    private Task Given(Metadata m, AvailabilitySyncChecked ev)
    {
        _lastSyncAt = ev.At;
        if (ev.Changed)
            _lastChangeAt = ev.At;
        return Task.CompletedTask;
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case AvailabilitySyncChecked e: await Given(m, e); break;
            // Any event type not listed in Types is rejected, and the type name is passed as the
            // parameter name.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }

    /// <summary>
    /// Declares the one event type this model accepts, matching the switch above.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types => [typeof(AvailabilitySyncChecked)];
}
