using EvraNix.Booking.ValueTypes;
using MicroPlumberd;

namespace EvraNix.Booking.Events;

/// <summary>
/// Owner accepted this client into a specific BookingId.
/// </summary>
[OutputStream("BookingCalendar")]
public record SlotConfirmed
{
    /// <summary>
    /// Same id as the reservation made in SlotReserved on this stream.
    /// </summary>
    public required BookingId BookingId { get; init; }

    /// <summary>
    /// Links the confirmed slot back to the MeetingBooked request on the Booking stream.
    /// </summary>
    public required string CalendarEventId { get; init; }
}
