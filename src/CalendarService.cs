/*
 * Books meetings in the calendar of one Microsoft 365 mailbox through Microsoft Graph: it creates
 * and deletes events, reads busy spans, and sends a confirmation mail with an iCalendar invite
 * attached. Every Graph request goes through GraphAsync, which attaches a bearer token from
 * TokenAsync. That token is cached in shared fields, guarded by a one-slot semaphore, and fetched
 * again with client credentials when it is missing or due. Times go to Graph as a wall-clock
 * date-time plus a zone id (GraphTime). They come back as DateTimeOffset values through
 * FromGraphTime.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;

namespace EvraNix.Booking;

/// <summary>
/// The live calendar: creates and deletes events in, and reads free/busy from, the calendar of
/// Booking:Mailbox in Microsoft 365 through Microsoft Graph, and sends the confirmation email from
/// that mailbox. It signs in as the application (client credentials) and keeps the token until it
/// expires.
/// </summary>
public sealed class CalendarService : ICalendarService
{
    /// <summary>
    /// The .default scope asks for the application permissions already granted to the app, which is
    /// the scope form the client-credentials flow uses.
    /// </summary>
    private const string GraphScope = "https://graph.microsoft.com/.default";

    private readonly HttpClient _http;
    private readonly BookingOptions _options;
    private readonly ILogger<CalendarService> _logger;
    /// <summary>
    /// Only one caller at a time may check or refresh the token, so concurrent first calls cause
    /// one sign-in, not several; _token and _tokenExpiresAt are touched only while it is held.
    /// </summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private string _token;
    private DateTimeOffset _tokenExpiresAt;

    public CalendarService(HttpClient http, IOptions<BookingOptions> options, ILogger<CalendarService> logger)
    {
        _http = http;
        _options = options.Value;
        _logger = logger;
    }

    private string MailboxUrl => $"{_options.GraphBaseUrl.TrimEnd('/')}/users/{Uri.EscapeDataString(_options.Mailbox)}";

    public async Task<string> CreateEventAsync(string attendeeName, string attendeeEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments, string? transactionId)
    {
        // Wall-clock time of unspecified kind, never converted here; Graph reads it in timeZone.
        var start = date.ToDateTime(time);
        // A reference-only booking has no address, so its event has no attendee.
        var attendees = new JsonArray();
        if (!string.IsNullOrWhiteSpace(attendeeEmail))
            attendees.Add(new JsonObject
            {
                ["emailAddress"] = new JsonObject { ["address"] = attendeeEmail, ["name"] = attendeeName ?? attendeeEmail },
                ["type"] = "required",
            });
        // A blank name gives the subject "Meeting", null comments give an empty body, and a null
        // transactionId is sent as JSON null.
        var request = new JsonObject
        {
            ["subject"] = string.IsNullOrWhiteSpace(attendeeName) ? "Meeting" : $"Meeting with {attendeeName}",
            ["body"] = new JsonObject { ["contentType"] = "text", ["content"] = comments ?? "" },
            ["start"] = GraphTime(start, timeZone),
            ["end"] = GraphTime(start + duration, timeZone),
            ["attendees"] = attendees,
            // Graph answers a repeated transaction id with the event it already made.
            ["transactionId"] = transactionId,
        };
        // A refusal throws inside GraphAsync before any parsing, so parsing only ever sees a
        // success body.
        var created = JsonNode.Parse(await GraphAsync(HttpMethod.Post, $"{MailboxUrl}/calendar/events", JsonContent.Create(request)))!;
        var eventId = (string)created["id"];
        _logger.LogInformation("Calendar event {EventId} created for {Date} at {Time} ({Duration}, {TimeZone})",
            eventId, date, time, duration, timeZone);
        return eventId;
    }

    public async Task DeleteEventAsync(string calendarEventId)
    {
        // Events are addressed by id under the mailbox; escaping keeps characters such as '/' or
        // '=' in an id inside one segment, and a missing event throws through GraphAsync.
        await GraphAsync(HttpMethod.Delete, $"{MailboxUrl}/events/{Uri.EscapeDataString(calendarEventId)}");
        _logger.LogInformation("Calendar event {EventId} deleted", calendarEventId);
    }

    public async Task<IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)>> GetScheduleAsync(DateTimeOffset from, DateTimeOffset to, string timeZone)
    {
        // An unknown zone id throws here, before any request is made.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        var request = new JsonObject
        {
            ["schedules"] = new JsonArray(_options.Mailbox),
            ["startTime"] = GraphTime(TimeZoneInfo.ConvertTime(from, tz).DateTime, timeZone),
            ["endTime"] = GraphTime(TimeZoneInfo.ConvertTime(to, tz).DateTime, timeZone),
            ["availabilityViewInterval"] = 15,
        };
        var answer = JsonNode.Parse(await GraphAsync(HttpMethod.Post, $"{MailboxUrl}/calendar/getSchedule", JsonContent.Create(request)))!;
        var busy = new List<(DateTimeOffset, DateTimeOffset)>();
        // A missing scheduleItems array counts as empty, and any status other than "free"
        // (tentative, out of office and so on) counts as busy.
        foreach (var schedule in answer["value"]!.AsArray())
            foreach (var item in schedule!["scheduleItems"]?.AsArray() ?? [])
                if ((string)item!["status"] != "free")
                    busy.Add((FromGraphTime(item["start"]!, tz), FromGraphTime(item["end"]!, tz)));
        return busy;
    }

    public async Task SendConfirmationEmailAsync(string recipientName, string recipientEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments)
    {
        // The mail's language follows the current UI culture of the calling flow, e.g. "de".
        var language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        var subject = BookingConfirmationMail.Subject(language, date, time);
        var message = new MimeMessage { Subject = subject };
        // MailboxAddress.Parse throws when the configured mailbox is not a parsable address.
        message.From.Add(MailboxAddress.Parse(_options.Mailbox));
        message.To.Add(new MailboxAddress(recipientName, recipientEmail));
        var body = new BodyBuilder
        {
            TextBody = BookingConfirmationMail.TextFor(language, recipientName, date, time, duration, timeZone, comments),
            HtmlBody = BookingConfirmationMail.HtmlFor(language, recipientName, date, time, duration, timeZone, comments),
        };
        // A text/calendar part with method=REQUEST, matching the METHOD line inside, lets mail
        // clients offer it as an invitation.
        body.Attachments.Add("invite.ics",
            Encoding.UTF8.GetBytes(Invite(subject, recipientName, recipientEmail, date, time, duration, timeZone)),
            new ContentType("text", "calendar") { Parameters = { { "method", "REQUEST" } } });
        message.Body = body.ToMessageBody();

        // Graph's sendMail takes the whole MIME message, base64-encoded, as text/plain.
        using var mime = new MemoryStream();
        // sendMail needs the complete serialized message, so it is written to memory before
        // encoding.
        await message.WriteToAsync(mime);
        await GraphAsync(HttpMethod.Post, $"{MailboxUrl}/sendMail",
            new StringContent(Convert.ToBase64String(mime.ToArray()), Encoding.ASCII, "text/plain"));
        _logger.LogInformation("Confirmation email sent to {Email} for {Date} at {Time}", recipientEmail, date, time);
    }

    /// <summary>The iCalendar invite attached to the confirmation email.</summary>
    private string Invite(string subject, string recipientName, string recipientEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone)
    {
        // The wall-clock start is turned into UTC with the zone's offset at that moment: 14:00 in
        // a zone at UTC+1 gives 13:00Z.
        var local = date.ToDateTime(time);
        var start = new DateTimeOffset(local, TimeZoneInfo.FindSystemTimeZoneById(timeZone).GetUtcOffset(local)).UtcDateTime;
        // Escapes TEXT values: backslash first, so that the backslashes added for ';', ',' and
        // newlines are not doubled. "A, B" becomes "A\, B", and null becomes empty.
        static string Text(string value) =>
            (value ?? "").Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\n", "\\n");
        string[] lines =
        [
            "BEGIN:VCALENDAR", "VERSION:2.0", "PRODID:-//EvraNix//Booking//EN", "METHOD:REQUEST",
            "BEGIN:VEVENT",
            $"UID:{Guid.NewGuid()}",
            $"DTSTAMP:{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}",
            $"DTSTART:{start:yyyyMMdd'T'HHmmss'Z'}",
            $"DTEND:{start + duration:yyyyMMdd'T'HHmmss'Z'}",
            $"SUMMARY:{Text(subject)}",
            $"ORGANIZER:mailto:{_options.Mailbox}",
            $"ATTENDEE;CN=\"{(recipientName ?? "").Replace("\"", "")}\";RSVP=TRUE:mailto:{recipientEmail}",
            "END:VEVENT", "END:VCALENDAR",
        ];
        // iCalendar lines end in CRLF, including the last one.
        return string.Join("\r\n", lines) + "\r\n";
    }

    /// <summary>
    /// Invariant format with no offset or 'Z', so Graph takes it as wall-clock time in timeZone;
    /// the DateTime's Kind is ignored.
    /// </summary>
    private static JsonObject GraphTime(DateTime local, string timeZone) => new()
    {
        ["dateTime"] = local.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        ["timeZone"] = timeZone,
    };

    private static DateTimeOffset FromGraphTime(JsonNode node, TimeZoneInfo requested)
    {
        // The item's own non-empty timeZone wins; otherwise the requested zone is used.
        var tz = (string)node["timeZone"] is { Length: > 0 } id ? TimeZoneInfo.FindSystemTimeZoneById(id) : requested;
        // Forcing Unspecified lets the DateTimeOffset constructor accept any offset; with a Utc or
        // Local kind it throws when the offset disagrees.
        var local = DateTime.SpecifyKind(DateTime.Parse((string)node["dateTime"], CultureInfo.InvariantCulture), DateTimeKind.Unspecified);
        // 09:00 in a zone then at UTC+2 gives 09:00+02:00, i.e. 07:00Z.
        return new DateTimeOffset(local, tz.GetUtcOffset(local));
    }

    /// <summary>Calls Graph with the application's token; a refusal throws.</summary>
    private async Task<string> GraphAsync(HttpMethod method, string url, HttpContent content = null)
    {
        // Content is optional (DELETE sends none); disposing the request disposes it too.
        using var request = new HttpRequestMessage(method, url) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await TokenAsync());
        using var response = await _http.SendAsync(request);
        // The body is read before the status check so a refusal's message carries Graph's error
        // text; a successful DELETE yields an empty string.
        var body = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Microsoft Graph refused {method} {url}: {(int)response.StatusCode} {body}", null, response.StatusCode);
        return body;
    }

    private async Task<string> TokenAsync()
    {
        await _tokenGate.WaitAsync();
        try
        {
            // A failed earlier sign-in leaves the stale token and expiry in place, so the next
            // call tries again.
            if (_token is null || DateTimeOffset.UtcNow >= _tokenExpiresAt)
            {
                using var response = await _http.PostAsync(
                    $"{_options.LoginBaseUrl.TrimEnd('/')}/{Uri.EscapeDataString(_options.TenantId)}/oauth2/v2.0/token",
                    new FormUrlEncodedContent(new Dictionary<string, string>
                    {
                        ["grant_type"] = "client_credentials",
                        ["client_id"] = _options.ClientId,
                        ["client_secret"] = _options.ClientSecret,
                        ["scope"] = GraphScope,
                    }));
                var body = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"Sign-in for tenant {_options.TenantId} refused: {(int)response.StatusCode} {body}", null, response.StatusCode);
                var answer = JsonNode.Parse(body)!;
                // A missing access_token leaves _token null, which forces a new sign-in next time.
                _token = (string)answer["access_token"];
                // Renewed a minute early, so a token does not run out between check and call.
                _tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds((int)answer["expires_in"]! - 60);
            }
            return _token;
        }
        finally
        {
            // Releasing in finally keeps a failed sign-in from holding the gate and blocking every
            // later call.
            _tokenGate.Release();
        }
    }
}
