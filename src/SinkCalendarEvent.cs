#nullable enable
namespace EvraNix.Booking;

/// <summary>
/// A calendar event which was <b>not</b> created in Microsoft Graph, but recorded by
/// <see cref="SinkCalendarService"/>.
///
/// <para>
/// Entries are kept in memory only, up to <see cref="SinkCalendarService.Capacity"/> of them;
/// the oldest are dropped first.
/// </para>
/// </summary>
public sealed record SinkCalendarEvent(
    string EventId,
    string AttendeeName,
    string AttendeeEmail,
    DateOnly Date,
    TimeOnly Time,
    TimeSpan Duration,
    string TimeZone,
    string? Comments,
    DateTimeOffset RecordedAt,
    string? TransactionId = null);
