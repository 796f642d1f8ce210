using EvraNix.Booking.ValueTypes;
using MicroPlumberd;

namespace EvraNix.Booking.Events;

/// <summary>
/// A client's request was admitted and a slot reserved for it.
/// Carries a <see cref="BookingId"/> identifying the reservation
/// — two clients requesting the same wall time get different ids.
///
/// Date/Time/Duration are the canonical placement of the reserved slot.
/// </summary>
[OutputStream("BookingCalendar")]
public record SlotReserved
{
    /// <summary>
    /// Each reservation gets its own id even at an identical wall time, so identify slots by this
    /// rather than by Date and Time.
    /// </summary>
    public required BookingId BookingId { get; init; }

    /// <summary>
    /// Canonical date; it can differ from the date the client asked for.
    /// </summary>
    public required DateOnly Date { get; init; }

    public required TimeOnly Time { get; init; }

    public required TimeSpan Duration { get; init; }

    /// <summary>
    /// Kind of slot that was reserved.
    /// </summary>
    public required MeetingTypeKey MeetingType { get; init; }

    /// <summary>
    /// Absolute expiry for an unconfirmed reservation.
    /// </summary>
    public required DateTimeOffset LeaseUntil { get; init; }
}
