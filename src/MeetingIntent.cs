/*
 * Immutable record of one requested meeting: its slot, meeting type, contact details, comments and
 * external references.
 */
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking;

public sealed record MeetingIntent(
    BookingId BookingId,
    DateOnly Date,
    TimeOnly Time,
    MeetingTypeKey MeetingType,
    string Name,
    string Email,
    string Phone,
    string Comments,
    ExternalReference? Reference,
    IReadOnlyList<ExternalReference> Tags,
    string TaggedBy)
{
    /// <summary>
    /// Not positional: set only by an initializer, otherwise null.
    /// </summary>
    public string? InviteName { get; init; }
    public string? InviteEmail { get; init; }
}
