using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EvraNix.Booking;

/// <summary>
/// A calendar service that does not call Microsoft Graph. Instead it records, in memory, the
/// calendar events that would have been created or deleted and the confirmation emails that
/// would have been sent. Nothing is persisted: records are lost on restart.
///
/// A booking that carries a transaction id returns the event already recorded for that id
/// rather than recording it again. Everything is bounded to <see cref="Capacity"/> entries,
/// and the oldest are dropped, so the recorder cannot grow without bound.
/// </summary>
public sealed class SinkCalendarService : ICalendarService, ICalendarSink
{
    /// <summary>Largest number of events, emails and deletions each kept. Oldest are dropped first.</summary>
    public const int Capacity = 100;

    /// <summary>
    /// Event ids minted here are prefixed so they cannot be mistaken for real O365 ids.
    /// </summary>
    public const string EventIdPrefix = "sink-";

    private readonly ILogger<SinkCalendarService> _logger;
    /// <summary>
    /// One lock guards all three lists and the snapshot getters, so a reader never sees a list
    /// while Append is trimming it.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<SinkCalendarEvent> _events = [];
    private readonly List<SinkConfirmationEmail> _emails = [];
    private readonly List<string> _deleted = [];

    public SinkCalendarService(
        IOptions<BookingOptions> options,
        ILogger<SinkCalendarService> logger)
    {
        _logger = logger;

        var calendar = options.Value.Calendar;
        if (calendar.IsUnrecognised)
        {
            _logger.LogError(
                "Booking:Calendar:Mode is '{ConfiguredMode}', which is not '{Live}' or '{Sink}'. " +
                "The calendar SINK is active: bookings will complete but no O365 event is created and " +
                "no confirmation email is sent. If this deployment is production, fix the value to " +
                "exactly '{Live}' (env: Booking__Calendar__Mode=live)",
                calendar.Mode, CalendarOptions.Live, CalendarOptions.Sink, CalendarOptions.Live);
        }
        else
        {
            _logger.LogWarning(
                "Booking calendar SINK active (Booking:Calendar:Mode={ConfiguredMode}). No Microsoft Graph " +
                "call will be made: calendar writes and confirmation emails are recorded and discarded, " +
                "and GET /api/booking/sink reports them. Set Booking__Calendar__Mode=live to write to the real calendar",
                calendar.Mode ?? "(not set)");
        }
    }

    public Task<string> CreateEventAsync(
        string attendeeName,
        string attendeeEmail,
        DateOnly date,
        TimeOnly time,
        TimeSpan duration,
        string timeZone,
        string? comments,
        string? transactionId)
    {
        // Derived from the booking rather than random, so a resend of the same booking yields
        // the same id.
        var eventId = FakeEventId(attendeeEmail, date, time, duration);

        // RecordedAt uses the wall clock directly, not an injected TimeProvider.
        var recorded = new SinkCalendarEvent(
            eventId, attendeeName, attendeeEmail, date, time, duration, timeZone, comments,
            DateTimeOffset.UtcNow, transactionId);

        lock (_gate)
        {
            // A retried command must not yield a second calendar entry: the same transaction id
            // returns the event already recorded for it. The lookup and the append share one lock,
            // so two concurrent creates with one transaction id record it once.
            // Only events still held are searched. Once an event has been dropped past
            // Capacity, the same transaction id is recorded again with a new entry.
            var existing = transactionId is null ? null : _events.FirstOrDefault(e => e.TransactionId == transactionId);
            if (existing is not null)
            {
                _logger.LogInformation(
                    "SINK: calendar event {EventId} already exists for transaction {TransactionId}; not duplicated",
                    existing.EventId, transactionId);
                return Task.FromResult(existing.EventId);
            }
            Append(_events, recorded);
        }

        _logger.LogWarning(
            "SINK: calendar event NOT created. Would have created {EventId} for {Name} <{Email}> on {Date} at {Time} ({Duration}, {TimeZone})",
            eventId, attendeeName, attendeeEmail, date, time, duration, timeZone);

        return Task.FromResult(eventId);
    }

    public Task DeleteEventAsync(string calendarEventId)
    {
        lock (_gate)
            Append(_deleted, calendarEventId);

        _logger.LogWarning("SINK: calendar event NOT deleted. Would have deleted {EventId}", calendarEventId);
        return Task.CompletedTask;
    }

    public Task SendConfirmationEmailAsync(
        string recipientName,
        string recipientEmail,
        DateOnly date,
        TimeOnly time,
        TimeSpan duration,
        string timeZone,
        string? comments)
    {
        var recorded = new SinkConfirmationEmail(
            recipientName, recipientEmail, date, time, duration, timeZone, comments, DateTimeOffset.UtcNow);

        lock (_gate)
            Append(_emails, recorded);

        _logger.LogWarning(
            "SINK: confirmation email NOT sent. Would have sent to {Name} <{Email}> for {Date} at {Time} ({Duration}, {TimeZone})",
            recipientName, recipientEmail, date, time, duration, timeZone);

        return Task.CompletedTask;
    }

    /// <remarks>
    /// There is no calendar to read. An empty schedule makes every working-hour slot bookable,
    /// so the form stays usable without Graph access.
    /// </remarks>
    public Task<IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)>> GetScheduleAsync(
        DateTimeOffset from,
        DateTimeOffset to,
        string timeZone)
    {
        _logger.LogDebug(
            "SINK: free/busy NOT fetched for {From:d}..{To:d}; reporting nothing busy so every working-hour slot is bookable",
            from, to);

        // An empty array means nothing is busy.
        return Task.FromResult<IReadOnlyList<(DateTimeOffset, DateTimeOffset)>>(
            Array.Empty<(DateTimeOffset, DateTimeOffset)>());
    }

    // --- Inspection: backs GET /api/booking/sink ---

    public IReadOnlyList<SinkCalendarEvent> Events
    {
        // Returns a copy taken under the lock, so callers can enumerate it while writes continue.
        get { lock (_gate) return _events.ToArray(); }
    }

    public IReadOnlyList<SinkConfirmationEmail> Emails
    {
        get { lock (_gate) return _emails.ToArray(); }
    }

    public IReadOnlyList<string> DeletedEventIds
    {
        get { lock (_gate) return _deleted.ToArray(); }
    }

    public SinkCalendarEvent? LastEvent
    {
        // Reads the newest entry, because Append adds at the end and trims from the front.
        get { lock (_gate) return _events.Count > 0 ? _events[^1] : null; }
    }

    public SinkConfirmationEmail? LastEmail
    {
        get { lock (_gate) return _emails.Count > 0 ? _emails[^1] : null; }
    }

    /// <summary>
    /// Empties everything recorded.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            // All three lists are cleared inside one lock, so no reader sees a partly cleared
            // state.
            _events.Clear();
            _emails.Clear();
            _deleted.Clear();
        }
    }

    internal static string FakeEventId(string attendeeEmail, DateOnly date, TimeOnly time, TimeSpan duration)
    {
        var material = $"{(attendeeEmail ?? string.Empty).Trim().ToLowerInvariant()}|{date:yyyy-MM-dd}|{time:HH:mm}|{duration.TotalMinutes:0}";
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        // The id has the form "sink-" + yyyyMMdd + "-" + HHmm + "-" + 8 lowercase hex characters,
        // taken from the first 4 bytes of the SHA-256 digest. Date and time stay readable. Only
        // the suffix tells apart bookings made for the same slot.
        return $"{EventIdPrefix}{date:yyyyMMdd}-{time:HHmm}-{Convert.ToHexString(digest.AsSpan(0, 4)).ToLowerInvariant()}";
    }

    private static void Append<T>(List<T> target, T item)
    {
        target.Add(item);
        // Keeps the newest Capacity items. At 101 entries the first one is removed, leaving 100.
        // The removal is one RemoveRange call, not a loop.
        if (target.Count > Capacity)
            target.RemoveRange(0, target.Count - Capacity);
    }
}
