#nullable enable
namespace EvraNix.Booking;

public sealed record SinkCalendarEvent(
    string EventId,
    string AttendeeName,
    string AttendeeEmail,
    DateOnly Date,
    TimeOnly Time,
    TimeSpan Duration,
    string TimeZone,
    string Comments,
    DateTimeOffset RecordedAt,
    string? TransactionId = null);
