/*
 * Drives the booking program through its command bus, its read models and its event store instead
 * of over HTTP, on a QuickHost whose availability sync runs every second and whose reservation
 * lease lasts two seconds. Bookings are still made over HTTP by the BookAsync helper, and their
 * ids are then used to send CancelBooking and tag commands through ICommandBus. Results are read
 * back from BookingLookupModel, the calendar sink and the booking's stream, named "Booking-{id}".
 * xUnit builds one QuickHost for the whole class, so the tests that book use different slot
 * indexes on the same second-to-last date.
 */
using EvraNix.Booking.Commands;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;
using MicroPlumberd;
using static EvraNix.Booking.Tests.BookingHost;

namespace EvraNix.Booking.Tests;

/// <summary>The program as a host runs it, with a quick sync and a short reservation lease.</summary>
public class QuickHost : BookingHost
{
    /// <summary>
    /// new(base.Settings) copies the admin key and the partner kind from BookingHost, and the
    /// initializer then adds the two timing keys.
    /// </summary>
    protected override Dictionary<string, string> Settings => new(base.Settings)
    {
        ["Booking:SyncInterval"] = "00:00:01",
        ["Booking:ReservationLease"] = "00:00:02",
    };
}

public class HostCallTests(QuickHost host) : IClassFixture<QuickHost>
{
    ICommandBus Bus => host.Get<ICommandBus>();
    BookingLookupModel Lookup => host.Get<BookingLookupModel>();
    /// <summary>
    /// The same kind and value that the tests pass as the "offer:pe-3f2a" reference, so
    /// ByTag(Offer) finds bookings made with that reference.
    /// </summary>
    static readonly ExternalReference Offer = new("offer", "pe-3f2a");

    async Task<(HttpClient, string Date, DateTimeOffset Start, BookingId Id)> BookAsync(int slot, string? reference = null)
    {
        var client = await host.BookerAsync();
        // Books on the second-to-last offered date, and the caller picks the slot index there.
        var (date, slots) = await FreeDayAsync(client, fromEnd: 2);
        var start = slots[slot];
        var response = await BookingHost.BookAsync(client, new { name = "Eve", email = "eve@example.com", date, time = $"{start:HH:mm}", reference });
        // The new id is read from the response body and parsed into a BookingId, so the bus and
        // the lookups can address the booking.
        return (client, date, start, BookingId.Parse((string)(await JsonAsync(response))["bookingId"], null));
    }

    [Fact]
    public async Task Cancelling_deletes_the_event_frees_the_slot_and_is_recorded_once()
    {
        var (client, date, start, id) = await BookAsync(0, "offer:pe-3f2a");
        var eventId = Lookup.ById(id)!.CalendarEventId;

        // The second cancel is sent on purpose: the asserts below expect one deleted calendar
        // event and one MeetingCancelled event, not two.
        await Bus.SendAsync(id, new CancelBooking { Reason = "client asked" });
        await Bus.SendAsync(id, new CancelBooking { Reason = "again" });

        Assert.Contains(eventId, host.Get<ICalendarSink>().DeletedEventIds);
        // Assert.Single with a value checks that this id occurs exactly once in the deleted list.
        Assert.Single(host.Get<ICalendarSink>().DeletedEventIds, eventId);
        Assert.Contains(start, await SlotsAsync(client, date));
        Assert.True(Lookup.ById(id)!.Cancelled);
        // ByTag leaves out cancelled bookings unless includeCancelled is set.
        Assert.DoesNotContain(Lookup.ByTag(Offer), b => b.Id == id);
        Assert.Contains(Lookup.ByTag(Offer, includeCancelled: true), b => b.Id == id);
        var cancelled = 0;
        // Counts the MeetingCancelled events in the booking's own stream, so the check holds for
        // the store as well as for the read model.
        await foreach (var _ in host.Get<IPlumberInstance>().ReadEventsOfType<Events.MeetingCancelled>($"Booking-{id}"))
            cancelled++;
        Assert.Equal(1, cancelled);

        // An id with no booking releases nothing and does not throw.
        await Bus.SendAsync(BookingId.New(), new CancelBooking());
    }

    [Fact]
    public async Task Tags_attach_and_detach_in_stream_order_within_the_budget()
    {
        var (_, _, _, id) = await BookAsync(8, "offer:pe-3f2a");
        var crm = new ExternalReference("crm", "c-17");
        Task Attach(ExternalReference tag) => Bus.SendAsync(id, new AttachBookingTag { Tag = tag, AttachedBy = "host" });
        Task Detach(ExternalReference tag) => Bus.SendAsync(id, new DetachBookingTag { Tag = tag, DetachedBy = "host", Reason = "moved" });

        await Attach(crm);
        // Attaching a tag the booking already holds adds no second entry, so the list stays at
        // Offer followed by crm.
        await Attach(crm);
        Assert.Equal([Offer, crm], Lookup.ById(id)!.Tags);
        // The kind is given here as "CRM" and still finds the booking tagged with kind "crm".
        Assert.Equal([id], Lookup.ByTagKind("CRM").Select(b => b.Id));
        Assert.True(Lookup.AnyBookingClaims(crm));

        // Attach, detach, attach, detach: the last word counts.
        await Detach(crm);
        await Attach(crm);
        await Detach(crm);
        // After detach, attach, detach, the crm tag is gone from the booking and from ByTag as
        // well.
        Assert.Equal([Offer], Lookup.TagsOf(id));
        Assert.Empty(Lookup.ByTag(crm));
        await Attach(crm);
        Assert.Equal([Offer, crm], Lookup.TagsOf(id));

        // The reference counts: fourteen more make sixteen, a seventeenth is refused.
        for (var i = 0; i < 14; i++)
            await Attach(new ExternalReference("label", $"l{i}"));
        // The refusal reaches the caller as a BookingFaultException thrown by SendAsync, with the
        // handler's code in its Data, and the refused tag is not added.
        var fault = await Assert.ThrowsAsync<BookingFaultException>(() => Attach(new ExternalReference("label", "one-too-many")));
        Assert.Equal("too_many_tags", fault.Data.Code);
        Assert.Equal(16, Lookup.TagsOf(id).Count);
        Assert.Contains(Lookup.All, b => b.Id == id);
    }

    [Fact]
    public async Task Sync_status_moves_the_check_time_on_every_sync_and_the_change_time_on_changes()
    {
        // Waits for the first sync, so LastChangeAt and LastSyncAt have values to compare against.
        await host.SyncedAsync();
        var status = host.Get<AvailabilitySyncStatusModel>();
        var changed = status.LastChangeAt;
        var synced = status.LastSyncAt;
        Assert.NotNull(changed);
        Assert.True(status.IsFresh(DateTimeOffset.UtcNow, TimeSpan.FromMinutes(1)));

        // Polls for up to 50 × 100 ms = 5 s, long enough for the next one-second sync.
        for (var i = 0; i < 50 && status.LastSyncAt == synced; i++)
            await Task.Delay(100);
        Assert.True(status.LastSyncAt > synced);
        // The later sync moves the check time, but the change time stays where it was, since no
        // availability changed in between.
        Assert.Equal(changed, status.LastChangeAt);
    }

    [Fact]
    public async Task A_hold_without_a_calendar_event_lapses_with_its_lease()
    {
        var client = await host.BookerAsync();
        var (date, slots) = await FreeDayAsync(client);
        var arbiter = host.Get<IBookingSlotArbiter>();
        var id = BookingId.New();

        // Reserves a slot directly through the arbiter, so the hold exists without any booking or
        // calendar event, yet it already takes the start out of /slots.
        var hold = await arbiter.ReserveAsync(id, DateOnly.Parse(date), TimeOnly.FromTimeSpan(slots[0].TimeOfDay), MeetingTypeKey.Standard);
        Assert.False(hold.WasAlreadyHeld);
        Assert.Equal(hold.Time, (await arbiter.TryGetHoldAsync(id))!.Time);
        Assert.DoesNotContain(slots[0], await SlotsAsync(client, date));

        // 2.5 s outlasts the two-second lease that QuickHost sets.
        await Task.Delay(2500);
        Assert.Null(await arbiter.TryGetHoldAsync(id));
        Assert.Contains(slots[0], await SlotsAsync(client, date));
        // This test expects releasing a hold that has already lapsed to answer true.
        Assert.True(await arbiter.TryReleaseAsync(id, "lapsed"));
    }

    [Fact]
    public async Task The_sink_view_follows_the_bookings_and_clears()
    {
        var (_, _, start, _) = await BookAsync(4);
        var sink = host.Get<ICalendarSink>();

        // The sink's latest event and latest email belong to the booking just made, with the time
        // given in the same local HH:mm.
        Assert.Equal(($"{start:HH:mm}", "eve@example.com"), ($"{sink.LastEvent!.Time:HH:mm}", sink.LastEmail!.RecipientEmail));
        Assert.Contains(sink.LastEvent, sink.Events);

        // Clear empties the events, the emails and the deleted ids of this shared sink, and
        // LastEvent becomes null.
        sink.Clear();
        Assert.Equal((0, 0, 0), (sink.Events.Count, sink.Emails.Count, sink.DeletedEventIds.Count));
        Assert.Null(sink.LastEvent);
    }
}
