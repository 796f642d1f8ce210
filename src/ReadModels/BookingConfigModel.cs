/*
 * Holds the latest booking configuration from BookingConfigured events. Each event replaces the
 * whole configuration, and the atom counts and the time zone are derived from it on every read.
 * Until the first event arrives, every value comes from BookingConfig.Default.
 */
using MicroPlumberd;
using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.ReadModels;

[EventHandler]
public class BookingConfigModel : IEventHandler, ITypeRegister
{
    /// <summary>
    /// Volatile, so readers on other threads see the newest configuration reference after an event
    /// replaces it.
    /// </summary>
    private volatile BookingConfig _config = BookingConfig.Default;

    public BookingConfig Config => _config;

    public int MeetingAtoms => AvailabilityBitmap.DurationToAtoms(_config.MeetingDuration);
    public int GapBeforeAtoms => AvailabilityBitmap.DurationToAtoms(_config.GapBefore);
    public int GapAfterAtoms => AvailabilityBitmap.DurationToAtoms(_config.GapAfter);

    /// <summary>
    /// Compares against BookingConfig.Default to tell whether any configuration event has been
    /// applied.
    /// </summary>
    public bool IsConfigured => _config != BookingConfig.Default;

    /// <summary>
    /// Looked up on every access, and it throws if the configured id is unknown on the host.
    /// </summary>
    public TimeZoneInfo TimeZone => TimeZoneInfo.FindSystemTimeZoneById(_config.TimeZone);

    private Task Given(Metadata m, BookingConfigured ev)
    {
        _config = new BookingConfig(
            ev.MeetingDuration, ev.GapBefore, ev.GapAfter,
            ev.MinAdvanceTime, ev.MaxDaysAhead, ev.TimeZone, ev.MeetingTypes);
        return Task.CompletedTask;
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case BookingConfigured e: await Given(m, e); break;
            // Any event type not listed in Types is rejected with an ArgumentException.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }

    /// <summary>
    /// BookingConfigured is the only event registered, matching the single case in the switch.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types =>
        [typeof(BookingConfigured)];
}
