using EvraNix.Booking.ValueTypes;
using MicroPlumberd;

namespace EvraNix.Booking.Events;

/// <summary>
/// Client requested a meeting slot. One event per request.
///
/// Name/Email/Phone/Comments are the client's free-text; we don't trust them.
/// Date/Time/Duration are advisory pointers to where the guest wants the meeting
/// to be. The actual booking is pinned later by SlotConfirmed, which carries the
/// canonical BookingId.
/// </summary>
[OutputStream("Booking")]
public record MeetingBooked
{
    /// <summary>
    /// Client's free-text name. Untrusted.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Client's free-text email. Untrusted.
    /// </summary>
    public string Email { get; init; }

    /// <summary>
    /// Client's free-text phone number. Untrusted.
    /// </summary>
    public string Phone { get; init; }

    /// <summary>
    /// Client's free-text comments. Untrusted.
    /// </summary>
    public string Comments { get; init; }

    /// <summary>
    /// Date the client wants to be scheduled on. Advisory only.
    /// </summary>
    public required DateOnly Date { get; init; }

    /// <summary>
    /// Time-of-day the client wants. Advisory only.
    /// </summary>
    public required TimeOnly Time { get; init; }

    /// <summary>
    /// Duration the client wants for the meeting. Advisory only.
    /// </summary>
    public required TimeSpan Duration { get; init; }

    /// <summary>
    /// Required, unlike the client's free-text fields. Cancellation addresses a meeting by this id,
    /// since MeetingCancelled carries nothing else. SlotConfirmed carries it too, which ties a
    /// confirmed BookingId back to this request. The Date, Time and Duration here stay advisory;
    /// the reserved slot's own values are the ones to read for placement.
    /// </summary>
    public required string CalendarEventId { get; init; }

    /// <summary>
    /// Which kind of slot to book on. Defaults to Standard.
    /// </summary>
    public MeetingTypeKey MeetingType { get; init; } = MeetingTypeKey.Standard;

    /// <summary>
    /// Optional link to an external record for this meeting. Null when the meeting is not linked.
    /// </summary>
    public ExternalReference? Reference { get; init; }
}
