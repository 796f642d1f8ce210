/*
 * Exercises the public HTTP API of the booking program, namely /config, /dates, /slots, the
 * booking POST and /sink, on a default BookingHost in sink mode. Expected values come from
 * BookingConfig.Default rather than being written out. Most tests get their client from
 * BookerAsync, which carries the antiforgery token and waits for the first availability sync.
 * xUnit shares one host across the class, so bookings persist, and the tests pick their days and
 * slots through FreeDayAsync to stay on free starts.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EvraNix.Booking.Processors;
using EvraNix.Booking.ReadModels;
using MicroPlumberd;
using Microsoft.Extensions.DependencyInjection;
using static EvraNix.Booking.Tests.BookingHost;

namespace EvraNix.Booking.Tests;

public class HttpJobTests(BookingHost host) : IClassFixture<BookingHost>
{
    [Fact]
    public async Task Config_answers_the_defaults()
    {
        var config = await host.CreateClient().GetFromJsonAsync<JsonObject>("/api/booking/config");

        var defaults = BookingConfig.Default;
        // Each field of /config is compared with the matching default, and the durations are
        // reported in whole minutes.
        Assert.Equal((int)defaults.MeetingDuration.TotalMinutes, (int)config!["durationMinutes"]!);
        Assert.Equal(defaults.GapBefore.ToString(), (string)config["gapBefore"]);
        Assert.Equal(defaults.TimeZone, (string)config["timeZone"]);
        Assert.Equal(defaults.MaxDaysAhead, (int)config["maxDaysAhead"]!);
        // The second configured type is demo, and it lasts 60 minutes.
        Assert.Equal("demo:60", $"{config["types"]![1]!["key"]}:{config["types"]![1]!["durationMinutes"]}");
    }

    [Fact]
    public async Task Dates_are_weekdays_within_the_horizon_and_default_to_the_standard_meeting()
    {
        var client = await host.BookerAsync();

        var dates = (await client.GetFromJsonAsync<List<DateOnly>>("/api/booking/dates?type=standard"))!;
        Assert.NotEmpty(dates);
        Assert.DoesNotContain(dates, d => d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday);
        // The last offered date lies at most MaxDaysAhead days after today's UTC date.
        Assert.True(dates[^1] <= DateOnly.FromDateTime(DateTime.UtcNow).AddDays(BookingConfig.Default.MaxDaysAhead));
        // Leaving type out gives the same dates as type=standard.
        Assert.Equal(dates, await client.GetFromJsonAsync<List<DateOnly>>("/api/booking/dates"));

        var unknown = await client.GetAsync("/api/booking/dates?type=workshop");
        Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
        Assert.Equal("invalid_meeting_type", (string)(await JsonAsync(unknown))["code"]);
    }

    [Fact]
    public async Task Slots_lie_within_working_hours_with_their_offset()
    {
        var client = await host.BookerAsync();
        // A day no other test here books on.
        var (date, slots) = await FreeDayAsync(client, fromEnd: 2);

        var zone = TimeZoneInfo.FindSystemTimeZoneById(BookingConfig.Default.TimeZone);
        // s.DateTime is the local clock time in the offset, so each slot must carry the zone's UTC
        // offset for that local time, and a daylight-saving change is taken into account.
        Assert.All(slots, s => Assert.Equal(zone.GetUtcOffset(s.DateTime), s.Offset));
        // The 15-minute gaps keep the first start off 09:00 and the last meeting off 17:00.
        Assert.Equal(new TimeSpan(9, 15, 0), slots[0].TimeOfDay);
        Assert.Equal(new TimeSpan(16, 15, 0), slots[^1].TimeOfDay);
        // A 60-minute demo fits fewer starts into the same working day than a standard meeting
        // does.
        Assert.True((await SlotsAsync(client, date, "demo")).Count < slots.Count);

        // The date 31 February cannot be parsed, and /slots answers 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/booking/slots?date=2026-02-31&type=standard")).StatusCode);
    }

    [Fact]
    public async Task Booking_a_free_slot_takes_it_and_refuses_an_overlap()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        // Uses the last start on the last offered date.
        var start = slots[^1];

        var booked = await BookAsync(client, new { name = "Ann", email = "ann@example.com", date, time = $"{start:HH:mm}" });
        Assert.Equal(HttpStatusCode.OK, booked.StatusCode);
        // The bookingId in the body parses as a Guid.
        Assert.True(Guid.TryParse((string)(await JsonAsync(booked))["bookingId"], out _));
        Assert.DoesNotContain(start, await SlotsAsync(client, date));

        // A start 15 minutes earlier would run into the booked meeting; with the booking at 16:15,
        // for example, Bob asks for 16:00, and the request is refused with 409 and the code
        // slot_taken.
        var overlap = await BookAsync(client, new { name = "Bob", email = "bob@example.com", date, time = $"{start.AddMinutes(-15):HH:mm}" });
        Assert.Equal(HttpStatusCode.Conflict, overlap.StatusCode);
        Assert.Equal("slot_taken", (string)(await JsonAsync(overlap))["code"]);
    }

    [Fact]
    public async Task Booking_requests_are_validated()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        var time = $"{slots[0]:HH:mm}";
        // Today's UTC date plus MaxDaysAhead + 1 is one day past the horizon.
        var beyond = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(BookingConfig.Default.MaxDaysAhead + 1).ToString("yyyy-MM-dd");

        // Each request breaks one rule and must get its own code: no name, an email without @, a
        // start 5 minutes off the slot grid, a date past the horizon, and an unknown meeting type.
        foreach (var (request, code) in new (object, string)[]
                 {
                     (new { email = "ann@example.com", date, time }, "name_required"),
                     (new { name = "Ann", email = "ann.example.com", date, time }, "invalid_email"),
                     (new { name = "Ann", email = "ann@example.com", date, time = $"{slots[0].AddMinutes(5):HH:mm}" }, "invalid_time"),
                     (new { name = "Ann", email = "ann@example.com", date = beyond, time }, "invalid_date"),
                     (new { name = "Ann", email = "ann@example.com", date, time, meetingType = "workshop" }, "invalid_meeting_type"),
                 })
        {
            var response = await BookAsync(client, request);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(code, (string)(await JsonAsync(response))["code"]);
        }

        // A fresh client has no antiforgery token, so the POST is refused with 403 and the code
        // invalid_token.
        var noToken = await BookAsync(host.CreateClient(), new { name = "Ann", email = "ann@example.com", date, time });
        Assert.Equal(HttpStatusCode.Forbidden, noToken.StatusCode);
        Assert.Equal("invalid_token", (string)(await JsonAsync(noToken))["code"]);
        // None of the refused requests took the slot, so it is still offered.
        Assert.Contains(slots[0], await SlotsAsync(client, date));
    }

    [Fact]
    public async Task The_sink_holds_the_event_at_the_booked_instant_and_its_confirmation()
    {
        var client = await host.BookerAsync();
        // Takes the demo slots on the last offered date.
        var (date, slots) = await FreeDayAsync(client, "demo");
        var start = slots[0];

        // This request sends one UTC instant in ISO 8601 form instead of a date and a time.
        var booked = await BookAsync(client, new
        {
            name = "Cleo", email = "cleo@example.com", comments = "About the demo", meetingType = "demo",
            dateTime = start.ToUniversalTime().ToString("O"),
        });
        Assert.Equal(HttpStatusCode.OK, booked.StatusCode);

        var sink = await client.GetFromJsonAsync<JsonObject>("/api/booking/sink");
        Assert.Equal("sink", (string)sink!["effectiveMode"]);
        var recorded = sink["events"]!.AsArray().Single(e => (string)e!["attendeeEmail"] == "cleo@example.com")!;
        // The sink records the event at the local date and HH:mm of that instant, with demo's 60
        // minutes and the comments.
        Assert.Equal((date, $"{start:HH:mm}", 60, "About the demo"),
            ((string)recorded["date"], (string)recorded["time"], (int)recorded["durationMinutes"]!, (string)recorded["comments"]));
        var email = sink["emails"]!.AsArray().Single(e => (string)e!["recipientEmail"] == "cleo@example.com")!;
        Assert.Equal($"{start:HH:mm}", (string)email["time"]);

        // A new processor replaying the booking's stream, as after a rebuild, mails no second time.
        var replay = ActivatorUtilities.CreateInstance<BookingConfirmationProcessor>(host.Services);
        // Reads every event of the booking's stream with its metadata and feeds them to the new
        // processor in stream order.
        await foreach (var (ev, m) in host.Get<IPlumberInstance>().ReadEventsOfType<object>($"Booking-{(await JsonAsync(booked))["bookingId"]}"))
            await replay.Given(m, ev);
        // Still exactly one confirmation email to this address after the replay.
        Assert.Single(host.Get<ICalendarSink>().Emails, e => e.RecipientEmail == "cleo@example.com");
    }

    [Fact]
    public async Task References_are_kept_dropped_or_made_reference_only()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        var lookup = host.Get<BookingLookupModel>();
        // Books Dan at the given start with the given reference, and returns the response body
        // together with the booking's lookup record.
        async Task<(JsonObject, BookingRecord)> Book(DateTimeOffset start, string reference)
        {
            var response = await BookAsync(client, new { name = "Dan", email = "dan@example.com", phone = "+48 600", date, time = $"{start:HH:mm}", reference });
            var body = await JsonAsync(response);
            return (body, lookup.ById(ValueTypes.BookingId.Parse((string)body["bookingId"], null))!);
        }

        // A reference in "kind:value" form is kept on the record, and the response says referenced
        // is true.
        var (kept, keptRecord) = await Book(slots[0], "offer:pe-3f2a");
        Assert.True((bool)kept["referenced"]!);
        Assert.Equal("offer:pe-3f2a", keptRecord.Reference.ToString());

        // A reference without a colon is dropped, but the booking itself still succeeds.
        var (dropped, droppedRecord) = await Book(slots[4], "offer-without-colon");
        Assert.False((bool)dropped["referenced"]!);
        Assert.Null(droppedRecord.Reference);

        var sink = host.Get<ICalendarSink>();
        // Counts the emails first, so the check below can tell that no confirmation email was
        // added.
        var emails = sink.Emails.Count;
        // partner is the reference-only kind that BookingHost configures: the record keeps no name
        // or email, the calendar event has no attendee email, and no email is sent.
        var (_, partnerRecord) = await Book(slots[8], "partner:p-1");
        Assert.Equal((null, null), (partnerRecord.Name, partnerRecord.Email));
        Assert.Null(sink.LastEvent!.AttendeeEmail);
        Assert.Equal(emails, sink.Emails.Count);
    }
}
