/*
 * Checks the admin call that replaces the booking config, a PUT to /api/booking/config with the
 * X-Booking-Admin-Key header. A valid body takes effect at once on /config, /slots and the meeting
 * types. A missing or wrong key gives 401, an empty configured key gives 404, and each bad value
 * is refused with its own code. xUnit builds one BookingHost for this class, so a replaced config
 * stays in force for the class's tests that run after it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using static EvraNix.Booking.Tests.BookingHost;

namespace EvraNix.Booking.Tests;

public class ConfigTests(BookingHost host) : IClassFixture<BookingHost>
{
    /// <summary>
    /// Sends the body as JSON with the admin key by default; passing null leaves the header off,
    /// and that is how the missing-key case is built.
    /// </summary>
    static Task<HttpResponseMessage> PutAsync(HttpClient client, object body, string? key = AdminKey)
    {
        var request = new HttpRequestMessage(HttpMethod.Put, "/api/booking/config") { Content = JsonContent.Create(body) };
        if (key is not null) request.Headers.Add("X-Booking-Admin-Key", key);
        return client.SendAsync(request);
    }

    [Fact]
    public async Task An_administrator_replaces_the_config_and_the_calendar_follows()
    {
        var client = await host.BookerAsync();
        // The date is taken under the old config, and the slot checks below read the same date
        // after the change.
        var date = (await client.GetFromJsonAsync<List<string>>("/api/booking/dates"))![^1];

        var response = await PutAsync(client, new
        {
            meetingDurationMinutes = 45, gapBeforeMinutes = 0, gapAfterMinutes = 0, maxDaysAhead = 20,
            meetingTypes = new[] { new { key = "standard", durationMinutes = 45 } },
        });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((bool)(await JsonAsync(response))["ok"]!);

        var config = await client.GetFromJsonAsync<JsonObject>("/api/booking/config");
        // The body leaves out the time zone and the minimum advance, yet /config answers
        // Europe/Warsaw and 4 hours for them, next to the new 45 minutes and 20 days.
        Assert.Equal((45, 20, "Europe/Warsaw", "04:00:00"),
            ((int)config!["durationMinutes"]!, (int)config["maxDaysAhead"]!, (string)config["timeZone"], (string)config["minAdvanceTime"]));
        var slots = await SlotsAsync(client, date);
        // With 45-minute meetings and no gaps, the first start is 09:00 and the last is 16:15,
        // since 16:15 plus 45 minutes ends at 17:00.
        Assert.Equal((new TimeSpan(9, 0, 0), new TimeSpan(16, 15, 0)), (slots[0].TimeOfDay, slots[^1].TimeOfDay));
        // The new list names only standard, so demo is now an unknown type and /slots refuses it.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync($"/api/booking/slots?date={date}&type=demo")).StatusCode);
    }

    [Fact]
    public async Task The_admin_key_gates_the_change()
    {
        var client = host.CreateClient();
        // The client carries no antiforgery token, and the admin key alone decides: leaving it out
        // or sending a wrong one both give 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await PutAsync(client, new { }, key: null)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await PutAsync(client, new { }, key: "guess")).StatusCode);

        // A second host built with an empty admin key answers 404 to the same PUT, and using
        // disposes that host at the end of the test.
        using var keyless = host.WithWebHostBuilder(b => b.UseSetting("Booking:AdminApiKey", ""));
        Assert.Equal(HttpStatusCode.NotFound, (await PutAsync(keyless.CreateClient(), new { })).StatusCode);
    }

    [Fact]
    public async Task Bad_values_are_refused_with_the_handlers_code()
    {
        var client = host.CreateClient();
        // Each body holds one bad value and leaves everything else out. The last three show that a
        // type key may not be blank, that a list holding only demo is refused, and that a standard
        // type of 45 minutes is refused against a meeting duration of 30.
        foreach (var (body, code) in new (object, string)[]
                 {
                     (new { meetingDurationMinutes = 20 }, "invalid_duration"),
                     (new { gapBeforeMinutes = 10 }, "invalid_gap"),
                     (new { minAdvanceHours = 0 }, "invalid_advance_time"),
                     (new { maxDaysAhead = 31 }, "invalid_max_days"),
                     (new { timeZone = "Mars/Olympus_Mons" }, "invalid_timezone"),
                     (new { meetingTypes = new[] { new { key = " ", durationMinutes = 30 } } }, "invalid_meeting_types"),
                     (new { meetingTypes = new[] { new { key = "demo", durationMinutes = 60 } } }, "invalid_meeting_types"),
                     (new { meetingDurationMinutes = 30, meetingTypes = new[] { new { key = "standard", durationMinutes = 45 } } }, "invalid_meeting_types"),
                 })
        {
            var response = await PutAsync(client, body);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(code, (string)(await JsonAsync(response))["code"]);
        }
    }
}
