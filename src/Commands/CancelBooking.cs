/*
 * Command record asking to cancel a booking, with optional details, that may raise BookingFault.
 */
using MicroPlumberd;

namespace EvraNix.Booking.Commands;

[ThrowsFaultException<BookingFault>]
public record CancelBooking
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? Reason { get; init; }
    public string? CalendarEventId { get; init; }
}
