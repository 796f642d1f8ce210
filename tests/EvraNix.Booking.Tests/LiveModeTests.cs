using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EvraNix.Booking.Commands;
using EvraNix.Booking.ValueTypes;
using GraphStandIn;
using MicroPlumberd;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using static EvraNix.Booking.Tests.BookingHost;

namespace EvraNix.Booking.Tests;

/// <summary>The program in live mode against the Graph stand-in, started here on a free port,
/// with a busy 11:10-11:40 and a block that began yesterday in the mailbox's calendar before the
/// first sync.</summary>
public sealed class LiveHost : BookingHost
{
    /// <summary>
    /// Address whose calendar is seeded and searched, and under which created events are looked up.
    /// </summary>
    public const string Mailbox = "bookings@evranix.example";
    /// <summary>
    /// A week ahead, moved to Monday when it lands on a weekend; for example, if today plus seven
    /// is a Saturday, the date becomes the Monday two days later.
    /// </summary>
    public static readonly DateOnly BusyDay = NextWeekday(DateOnly.FromDateTime(DateTime.UtcNow).AddDays(7));
    /// <summary>A weekday that the block begun yesterday still covers.</summary>
    public static readonly DateOnly InProgressDay = NextWeekday(DateOnly.FromDateTime(DateTime.UtcNow).AddDays(2));
    /// <summary>
    /// Port 0 lets the system choose a free port; GraphUrl reads the bound address back once the
    /// server has started.
    /// </summary>
    readonly WebApplication _graph = GraphServer.Create(["--urls", "http://127.0.0.1:0"]);

    public LiveHost()
    {
        // Blocks because a constructor cannot await, and the server must be running before its
        // store is seeded or its address is read.
        _graph.StartAsync().GetAwaiter().GetResult();
        // The Warsaw offset is taken for BusyDay itself, so 11:10 is local time whatever daylight
        // saving is in force; at +02:00 it becomes 09:10 UTC.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Warsaw");
        var busy = BusyDay.ToDateTime(new TimeOnly(11, 10));
        var start = new DateTimeOffset(busy, zone.GetUtcOffset(busy));
        Graph.CalendarOf(Mailbox).Add(new GraphEvent("busy-1", null, start, start.AddMinutes(30), new JsonObject { ["subject"] = "Busy" }));
        // Starts at UTC midnight yesterday and ends at 22:00 UTC on InProgressDay, so it covers
        // today and every day up to that one.
        Graph.CalendarOf(Mailbox).Add(new GraphEvent("away-1", null, new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1)),
            new DateTimeOffset(InProgressDay.ToDateTime(new TimeOnly(22, 0)), TimeSpan.Zero), new JsonObject { ["subject"] = "Away" }));
    }

    public GraphStore Graph => _graph.Services.GetRequiredService<GraphStore>();
    string GraphUrl => _graph.Urls.First();

    static DateOnly NextWeekday(DateOnly d) => d.DayOfWeek switch
    {
        DayOfWeek.Saturday => d.AddDays(2),
        DayOfWeek.Sunday => d.AddDays(1),
        _ => d,
    };

    protected override Dictionary<string, string> Settings => new(base.Settings)
    {
        ["Booking:Calendar:Mode"] = "live",
        ["Booking:TenantId"] = "tenant-1",
        ["Booking:ClientId"] = "client-1",
        ["Booking:ClientSecret"] = "secret-1",
        ["Booking:GraphBaseUrl"] = $"{GraphUrl}/v1.0",
        ["Booking:LoginBaseUrl"] = GraphUrl,
    };

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        await _graph.DisposeAsync();
    }
}

public class LiveModeTests(LiveHost host) : IClassFixture<LiveHost>
{
    static readonly TimeSpan HalfHour = TimeSpan.FromMinutes(30);

    [Fact]
    public async Task Busy_times_of_the_mailbox_come_back_from_the_schedule_and_block_slots()
    {
        var client = await host.BookerAsync();
        var from = new DateTimeOffset(LiveHost.BusyDay.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);

        // Asks for one UTC day and expects exactly the seeded busy event back.
        var busy = await host.Get<ICalendarService>().GetScheduleAsync(from, from.AddDays(1), "Europe/Warsaw");

        var (start, end) = Assert.Single(busy);
        // Converts back to Warsaw time so the comparison uses the local clock times that were
        // seeded.
        Assert.Equal(("11:10", "11:40"), ($"{TimeZoneInfo.ConvertTimeBySystemTimeZoneId(start, "Europe/Warsaw"):HH:mm}", $"{TimeZoneInfo.ConvertTimeBySystemTimeZoneId(end, "Europe/Warsaw"):HH:mm}"));
        // Busy from the quarter it starts in to the quarter it ends in; the 15-minute gaps keep
        // 10:15 and 12:00 as the nearest starts.
        var slots = (await SlotsAsync(client, $"{LiveHost.BusyDay:yyyy-MM-dd}")).Select(s => $"{s:HH:mm}").ToList();
        // 12:00 directly following 10:15 shows that no start between them is offered.
        Assert.Equal(["10:15", "12:00"], slots.SkipWhile(s => s != "10:15").Take(2));
        // A block that began before today and runs on for days keeps each of its days busy.
        Assert.DoesNotContain(LiveHost.InProgressDay, (await client.GetFromJsonAsync<List<DateOnly>>("/api/booking/dates"))!);
    }

    [Fact]
    public async Task A_booking_creates_the_event_once_per_transaction_and_sends_the_mail_with_its_invite()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        var booked = await BookAsync(client, new { name = "Fay", email = "fay@example.com", date, time = $"{slots[0]:HH:mm}", comments = "Agenda" });
        Assert.Equal(HttpStatusCode.OK, booked.StatusCode);
        // The booking id doubles as the Graph event's transaction id, which is how the event is
        // found below.
        var id = (string)(await JsonAsync(booked))["bookingId"];

        var created = host.Graph.CalendarOf(LiveHost.Mailbox).Single(e => e.TransactionId == id);
        Assert.Equal(slots[0], created.Start);
        Assert.Equal("fay@example.com", (string)created.Body["attendees"]![0]!["emailAddress"]!["address"]);
        Assert.Equal("Agenda", (string)created.Body["body"]!["content"]);
        // Repeats the create call with the same transaction id; getting back the existing event's
        // id shows no second event is made.
        var again = await host.Get<ICalendarService>().CreateEventAsync("Fay", "fay@example.com",
            DateOnly.Parse(date), TimeOnly.FromTimeSpan(slots[0].TimeOfDay), HalfHour, "Europe/Warsaw", "Agenda", id);
        Assert.Equal(created.Id, again);

        // Matched by recipient because the shared store also holds mail sent by other tests.
        var mail = host.Graph.SentMail.Single(m => m.To.Mailboxes.Any(a => a.Address == "fay@example.com"));
        Assert.Equal(BookingConfirmationMail.Subject("en", DateOnly.Parse(date), TimeOnly.FromTimeSpan(slots[0].TimeOfDay)), mail.Subject);
        Assert.Contains("Agenda", mail.TextBody);
        Assert.Contains("Agenda", mail.HtmlBody);
        var invite = Assert.Single(mail.Attachments.OfType<MimePart>());
        Assert.Equal(("invite.ics", "text/calendar"), (invite.FileName, invite.ContentType.MimeType));
        // In live mode the sink endpoint is expected to answer 404.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/booking/sink")).StatusCode);
    }

    [Fact]
    public async Task Cancelling_deletes_the_event_and_a_refused_delete_throws()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        var booked = await BookAsync(client, new { name = "Gus", email = "gus@example.com", date, time = $"{slots[^1]:HH:mm}" });
        var id = (string)(await JsonAsync(booked))["bookingId"];
        var eventId = host.Graph.CalendarOf(LiveHost.Mailbox).Single(e => e.TransactionId == id).Id;

        // Cancels through the command bus directly, not over HTTP.
        await host.Get<ICommandBus>().SendAsync(BookingId.Parse(id, null), new CancelBooking { Reason = "gone" });

        Assert.DoesNotContain(host.Graph.CalendarOf(LiveHost.Mailbox), e => e.Id == eventId);
        await Assert.ThrowsAsync<HttpRequestException>(() => host.Get<ICalendarService>().DeleteEventAsync(eventId));
    }

    [Fact]
    public void Live_mode_without_credentials_refuses_to_start_naming_every_missing_key()
    {
        // A new host rather than the fixture, with only ClientId set and Mailbox blanked, so an
        // empty value counts as missing.
        using var incomplete = new BookingHost().WithWebHostBuilder(b => b
            .UseSetting("Booking:Calendar:Mode", "live").UseSetting("Booking:ClientId", "client-1").UseSetting("Booking:Mailbox", ""));

        // The refusal appears when the host is built, which happens on CreateClient.
        var refusal = Assert.Throws<InvalidOperationException>(() => incomplete.CreateClient());

        // Every missing key is named in one message, in this order.
        Assert.Contains("Booking:TenantId, Booking:ClientSecret, Booking:Mailbox are missing", refusal.Message);
    }

    [Fact]
    public void The_confirmation_mail_follows_its_language_and_encodes_what_it_is_given()
    {
        var date = new DateOnly(2027, 3, 1);
        var time = new TimeOnly(10, 0);

        // " PL " shows the language code is trimmed and case-insensitive; "xx" and null fall back
        // to the English subject, which ends with the date and time.
        Assert.StartsWith("Potwierdzenie spotkania", BookingConfirmationMail.Subject(" PL ", date, time));
        Assert.StartsWith("Terminbestätigung", BookingConfirmationMail.Subject("de", date, time));
        Assert.Equal(BookingConfirmationMail.Subject("en", date, time), BookingConfirmationMail.Subject("xx", date, time));
        Assert.EndsWith("2027-03-01 10:00", BookingConfirmationMail.Subject(null, date, time));

        // A whitespace-only comment drops the message section, 90 minutes reads as "1 h 30
        // minutes", and whole hours drop the minutes part.
        var text = BookingConfirmationMail.TextFor("en", "Ann", date, time, TimeSpan.FromMinutes(90), "Europe/Warsaw", "  ");
        Assert.Contains("Duration: 1 h 30 minutes", text);
        Assert.DoesNotContain("Your message", text);
        Assert.Contains("Duration: 2 h\n", BookingConfirmationMail.TextFor("en", "Ann", date, time, TimeSpan.FromHours(2), "UTC", null));
        // The comment is trimmed before it is printed.
        Assert.Contains("Your message:\nSlides", BookingConfirmationMail.TextFor("en", "Ann", date, time, HalfHour, "UTC", " Slides "));

        // Angle brackets and ampersands in the name and comment come out as entities, the page
        // carries the language, and German shows minutes as "Min.".
        var html = BookingConfirmationMail.HtmlFor("de", "<Ann & Bob>", date, time, HalfHour, "UTC", "<script>x</script>");
        Assert.Contains("&lt;Ann &amp; Bob&gt;", html);
        Assert.Contains("&lt;script&gt;x&lt;/script&gt;", html);
        Assert.DoesNotContain("<script>", html);
        Assert.Contains("lang=\"de\"", html);
        Assert.Contains("30 Min.", html);
        // An empty comment leaves out the German message heading.
        Assert.DoesNotContain("Ihre Nachricht", BookingConfirmationMail.HtmlFor("de", "Ann", date, time, HalfHour, "UTC", ""));
    }
}
