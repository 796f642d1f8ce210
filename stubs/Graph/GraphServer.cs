// Stand-in for Microsoft Graph and the Microsoft sign-in, which can't be reached here. It serves
// only what the booking service's CalendarService calls, keeps everything in memory (lost at
// restart) and prints what it is sent. The sign-in part is a plain stand-in: it issues a token to
// any client that presents client credentials.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json.Nodes;
using MimeKit;

namespace GraphStandIn;

public sealed record GraphEvent(string Id, string? TransactionId, DateTimeOffset Start, DateTimeOffset End, JsonObject Body);

/// <summary>The calendars and the sent mail of every mailbox, in memory.</summary>
public sealed class GraphStore
{
    public ConcurrentDictionary<string, byte> Tokens { get; } = new();
    public ConcurrentDictionary<string, List<GraphEvent>> Calendars { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentQueue<MimeMessage> SentMail { get; } = new();

    public List<GraphEvent> CalendarOf(string mailbox) => Calendars.GetOrAdd(mailbox, _ => []);
}

public static class GraphServer
{
    public static void Main(string[] args) => Create(args).Run();

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.Services.AddSingleton<GraphStore>();
        var app = builder.Build();
        var store = app.Services.GetRequiredService<GraphStore>();

        app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || string.IsNullOrEmpty(form["client_id"]) || string.IsNullOrEmpty(form["client_secret"]))
                return Results.Json(new { error = "invalid_request" }, statusCode: 400);
            // Any client sending client_credentials with a non-empty id and secret gets a token
            // for any tenant, whereas Microsoft's sign-in checks the secret against the registered
            // app.
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray());
            store.Tokens[token] = 0;
            Console.WriteLine($"token issued to client {form["client_id"]} of tenant {tenant}");
            return Results.Json(new { token_type = "Bearer", expires_in = 3599, access_token = token });
        });

        var graph = app.MapGroup("/v1.0/users/{mailbox}").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            // Any token this stub issued passes for every mailbox and never expires, despite
            // expires_in; Graph checks expiry and the app's permissions.
            return header.StartsWith("Bearer ") && store.Tokens.ContainsKey(header["Bearer ".Length..])
                ? await next(context)
                : Results.Json(new { error = new { code = "InvalidAuthenticationToken" } }, statusCode: 401);
        });

        graph.MapPost("/calendar/events", (string mailbox, JsonObject body) =>
        {
            var calendar = store.CalendarOf(mailbox);
            var transactionId = (string?)body["transactionId"];
            lock (calendar)
            {
                // A repeated transaction id answers the event made for it the first time.
                var existing = transactionId is null ? null : calendar.Find(e => e.TransactionId == transactionId);
                if (existing is not null)
                    return Results.Json(existing.Body, statusCode: 201);
                var created = new GraphEvent(Guid.NewGuid().ToString("N"), transactionId, Instant(body["start"]!), Instant(body["end"]!), body);
                body["id"] = created.Id;
                calendar.Add(created);
                Console.WriteLine($"event {created.Id} created in {mailbox}: '{body["subject"]}' {created.Start:O} to {created.End:O}, " +
                                  $"attendees [{string.Join(", ", body["attendees"]?.AsArray().Select(a => (string?)a!["emailAddress"]!["address"]) ?? [])}]");
                // The stub answers with the posted body plus an id, while Graph returns its own
                // full event resource.
                return Results.Json(body, statusCode: 201);
            }
        });

        graph.MapDelete("/events/{id}", (string mailbox, string id) =>
        {
            var calendar = store.CalendarOf(mailbox);
            lock (calendar)
            {
                if (calendar.RemoveAll(e => e.Id == id) == 0)
                    return Results.Json(new { error = new { code = "ErrorItemNotFound" } }, statusCode: 404);
            }
            Console.WriteLine($"event {id} deleted from {mailbox}");
            return Results.NoContent();
        });

        graph.MapPost("/calendar/getSchedule", (string mailbox, JsonObject body) =>
        {
            var zoneId = (string)body["startTime"]!["timeZone"]!;
            var zone = TimeZoneInfo.FindSystemTimeZoneById(zoneId);
            var (from, to) = (Instant(body["startTime"]!), Instant(body["endTime"]!));
            var schedules = new JsonArray();
            foreach (var scheduleId in body["schedules"]!.AsArray().Select(s => (string)s!))
            {
                var calendar = store.CalendarOf(scheduleId);
                var items = new JsonArray();
                lock (calendar)
                    foreach (var e in calendar.Where(e => e.Start < to && e.End > from).OrderBy(e => e.Start))
                        items.Add(new JsonObject
                        {
                            ["status"] = "busy",
                            ["subject"] = (string?)e.Body["subject"],
                            ["start"] = Wall(e.Start, zone, zoneId),
                            ["end"] = Wall(e.End, zone, zoneId),
                        });
                schedules.Add(new JsonObject { ["scheduleId"] = scheduleId, ["scheduleItems"] = items });
            }
            return Results.Json(new JsonObject { ["value"] = schedules });
        });

        graph.MapPost("/sendMail", async (string mailbox, HttpRequest request) =>
        {
            var base64 = await new StreamReader(request.Body).ReadToEndAsync();
            var message = await MimeMessage.LoadAsync(new MemoryStream(Convert.FromBase64String(base64)));
            store.SentMail.Enqueue(message);
            Console.WriteLine($"mail sent from {mailbox} to {message.To}: '{message.Subject}'");
            foreach (var part in message.BodyParts)
                Console.WriteLine($"  part {part.ContentType.MimeType}{(part is MimePart { FileName: { } name } ? $" ({name})" : "")}");
            return Results.Accepted();
        });

        return app;
    }

    /// <summary>A Graph dateTimeTimeZone as an instant.</summary>
    private static DateTimeOffset Instant(JsonNode node)
    {
        var zone = TimeZoneInfo.FindSystemTimeZoneById((string)node["timeZone"]!);
        var local = DateTime.Parse((string)node["dateTime"]!, CultureInfo.InvariantCulture);
        return new DateTimeOffset(local, zone.GetUtcOffset(local));
    }

    private static JsonObject Wall(DateTimeOffset instant, TimeZoneInfo zone, string zoneId) => new()
    {
        ["dateTime"] = TimeZoneInfo.ConvertTime(instant, zone).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture),
        ["timeZone"] = zoneId,
    };
}
