using MicroPlumberd;

namespace EvraNix.Booking.Events;

/// <summary>
/// The owner decided this client is no longer wanted on the schedule.
/// </summary>
[OutputStream("Booking")]
public record MeetingCancelled
{
    /// <summary>
    /// Owner-supplied free-text reason. Optional.
    /// </summary>
    public string? Reason { get; init; }

    /// <summary>
    /// Slot to be cancelled. Required.
    /// </summary>
    public required string CalendarEventId { get; init; }
}
