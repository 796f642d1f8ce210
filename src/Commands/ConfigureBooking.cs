/*
 * Command record holding the scheduling settings for bookings, with required timing values and
 * optional meeting types; its attribute declares BookingFault as a fault it may raise.
 */
using MicroPlumberd;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Commands;

[ThrowsFaultException<BookingFault>]
public record ConfigureBooking
{
    /// <summary>
    /// Defaults to a new Guid when the sender sets none.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required TimeSpan MeetingDuration { get; init; }
    public required TimeSpan GapBefore { get; init; }
    public required TimeSpan GapAfter { get; init; }
    public required TimeSpan MinAdvanceTime { get; init; }
    public required int MaxDaysAhead { get; init; }
    public required string TimeZone { get; init; }
    public IReadOnlyList<MeetingTypeSpec>? MeetingTypes { get; init; }
}
