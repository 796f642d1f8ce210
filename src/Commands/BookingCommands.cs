/*
 * Defines the commands that attach or detach an external reference tag on a booking, each able to
 * fail with a BookingFault, and the exception that carries that fault with an HTTP status.
 */
using MicroPlumberd;

using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Commands;

[ThrowsFaultException<BookingFault>]
public record AttachBookingTag
{
    /// <summary>
    /// Each new command gets a fresh Guid unless the sender sets one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public required ExternalReference Tag { get; init; }
    public required string AttachedBy { get; init; }
}

[ThrowsFaultException<BookingFault>]
public record DetachBookingTag
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public required ExternalReference Tag { get; init; }
    public required string DetachedBy { get; init; }
    public required string Reason { get; init; }
}

public record BookingFault
{
    public required string Code { get; init; }
    public required string Reason { get; init; }
}

public class BookingFaultException : FaultException<BookingFault>
{
    /// <summary>
    /// The reason fills both the exception message and the fault; the status is passed as its
    /// integer, so HttpStatusCode.Conflict becomes 409.
    /// </summary>
    public BookingFaultException(string code, string reason, System.Net.HttpStatusCode httpStatus)
        : base(reason, new BookingFault { Code = code, Reason = reason }, (int)httpStatus) { }
}
