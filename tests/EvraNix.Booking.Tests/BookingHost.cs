using System.Net.Http.Json;
using System.Text.Json.Nodes;
using EvraNix.Booking.ReadModels;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace EvraNix.Booking.Tests;

/// <summary>The program as Program.cs builds it, in sink mode, with an admin key and one reference-only kind.</summary>
public class BookingHost : WebApplicationFactory<Program>
{
    public const string AdminKey = "test-admin-key";

    protected virtual Dictionary<string, string> Settings => new()
    {
        ["Booking:AdminApiKey"] = AdminKey,
        ["Booking:ReferenceOnlyKinds:0"] = "partner",
    };

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in Settings)
            builder.UseSetting(key, value);
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Waits for the first availability sync, 5 s after the start.</summary>
    public async Task SyncedAsync()
    {
        var status = Get<AvailabilitySyncStatusModel>();
        for (var i = 0; i < 200 && status.LastSyncAt is null; i++)
            await Task.Delay(100);
        Assert.NotNull(status.LastSyncAt);
    }

    /// <summary>A client holding the antiforgery cookie and sending its token, after the first sync.</summary>
    public async Task<HttpClient> BookerAsync()
    {
        var client = CreateClient();
        var tokens = await client.GetFromJsonAsync<JsonObject>("/api/booking/antiforgery");
        client.DefaultRequestHeaders.Add((string)tokens!["headerName"]!, (string)tokens["requestToken"]);
        await SyncedAsync();
        return client;
    }

    /// <summary>An offered date, by default the last, and its free starts, as /slots gives them.</summary>
    public static async Task<(string Date, List<DateTimeOffset> Slots)> FreeDayAsync(HttpClient client, string type = "standard", int fromEnd = 1)
    {
        var date = (await client.GetFromJsonAsync<List<string>>($"/api/booking/dates?type={type}"))![^fromEnd];
        return (date, await SlotsAsync(client, date, type));
    }

    public static async Task<List<DateTimeOffset>> SlotsAsync(HttpClient client, string date, string type = "standard") =>
        (await client.GetFromJsonAsync<List<DateTimeOffset>>($"/api/booking/slots?date={date}&type={type}"))!;

    public static Task<HttpResponseMessage> BookAsync(HttpClient client, object request) =>
        client.PostAsJsonAsync("/api/booking", request);

    public static async Task<JsonObject> JsonAsync(HttpResponseMessage response) =>
        (await response.Content.ReadFromJsonAsync<JsonObject>())!;
}
