using EvraNix.Booking.ValueTypes;
using MicroPlumberd;

namespace EvraNix.Booking.Events;

/// <summary>
/// Removes a client's <see cref="BookingId"/> reservation from the BookingCalendar stream.
/// </summary>
[OutputStream("BookingCalendar")]
public record SlotReservationReleased
{
    /// <summary>
    /// Identifies which SlotReserved entry is removed; other reservations at the same wall time
    /// keep their own ids.
    /// </summary>
    public required BookingId BookingId { get; init; }

    /// <summary>
    /// Free-text reason for the release.
    /// </summary>
    public required string Reason { get; init; }
}
