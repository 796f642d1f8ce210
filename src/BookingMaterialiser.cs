using System.Net;
using MicroPlumberd;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvraNix.Booking.Commands;
using EvraNix.Booking.Domain;
using EvraNix.Booking.Events;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;
using KurrentDB.Client;

namespace EvraNix.Booking;

/// <summary>
/// Turns a <see cref="MeetingIntent"/> into one calendar event and records it as
/// <see cref="MeetingBooked"/>. <see cref="MaterialiseAsync"/> is the single place that creates
/// calendar events for bookings.
///
/// <para><b>The order-confirmed email is never sent from here.</b></para>
/// </summary>
public sealed class BookingMaterialiser : IBookingMaterialiser
{
    readonly IPlumberInstance _plumber;
    readonly ICalendarService _calendarService;
    readonly BookingConfigModel _configModel;
    readonly IBookingSlotArbiter _arbiter;
    readonly ILogger<BookingMaterialiser> _logger;
    readonly BookingOptions _options;
    readonly TimeProvider _clock;

    public BookingMaterialiser(IPlumberInstance plumber,
                               ICalendarService calendarService,
                               BookingConfigModel configModel,
                               IBookingSlotArbiter arbiter,
                               IOptions<BookingOptions> options,
                               ILogger<BookingMaterialiser> logger,
                               TimeProvider? clock = null)
    {
        _plumber = plumber;
        _calendarService = calendarService;
        _configModel = configModel;
        _arbiter = arbiter;
        _logger = logger;
        // Options are read once at construction, so later configuration changes are not seen by
        // this instance.
        _options = options.Value;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Every booking confirms against the single calendar aggregate named by the configured stream
    /// id.
    /// </summary>
    BookingCalendarId CalendarId => new(_options.StreamId);

    /// <summary>Materialise one order's intent. Idempotent on the booking id.</summary>
    public async Task<MaterialisationResult> MaterialiseAsync(MeetingIntent intent, CancellationToken ct = default)
    {
        var id = intent.BookingId;
        // Each booking has its own stream, so the reads below see only this booking's facts.
        var stream = $"Booking-{id}";

        // Already materialised? Then this is a reprocess — answer from the stream.
        await foreach (var (existing, _) in _plumber.ReadEventsOfType<MeetingBooked>(stream))
        {
            _logger.LogInformation("Booking {BookingId} is already materialised (event {CalendarEventId}); nothing repeated", id, existing.CalendarEventId);
            return new MaterialisationResult(WasAlreadyBooked: true, CalendarEventId: existing.CalendarEventId, Booked: existing);
        }

        // Tags are checked before the calendar is touched, so a too-large set fails with no event
        // created and no slot released.
        var tags = TagSetOf(intent);
        var config = _configModel.Config;
        // The duration comes from configuration at materialise time and is stored on the fact, so
        // later config changes do not alter recorded meetings.
        var duration = config.DurationFor(intent.MeetingType);

        string calendarEventId;
        _logger.LogInformation("Creating calendar event for {BookingId}...", id);
        try
        {
            // The invite name and email override the booker's details only for the calendar
            // invite. The booking id is passed along with them.
            calendarEventId = await _calendarService.CreateEventAsync(
                intent.InviteName ?? intent.Name,
                intent.InviteEmail ?? intent.Email,
                intent.Date,
                intent.Time,
                duration,
                config.TimeZone,
                intent.Comments,
                id.ToString());
        }
        catch (Exception ex)
        {
            // Without a calendar event the slot must be given back.
            _logger.LogError(ex, "Failed to create the calendar event for {BookingId}; releasing the slot", id);
            // The slot is released before the fault is thrown, so a failed create leaves no hold
            // behind. If the release itself throws, that exception replaces the booking fault.
            await _arbiter.TryReleaseAsync(id, "calendar_error", ct);
            throw new BookingFaultException(
                "calendar_error",
                "Could not create the calendar event. Please try again.",
                HttpStatusCode.ServiceUnavailable);
        }

        // The recorded fact keeps the booker's own name and email, not the invite overrides.
        var booked = new MeetingBooked
        {
            Name = intent.Name,
            Email = intent.Email,
            Phone = intent.Phone,
            Comments = intent.Comments,
            Date = intent.Date,
            Time = intent.Time,
            Duration = duration,
            MeetingType = intent.MeetingType,
            Reference = intent.Reference,
            CalendarEventId = calendarEventId
        };

        // The capacity is one for the booking plus one per tag.
        var events = new List<object>(1 + tags.Count) { booked };
        events.AddRange(tags.Select(t => new BookingTagAttached { Tag = t, AttachedBy = intent.TaggedBy }));

        try
        {
            // MeetingBooked and its tag events go in one append, so they land together or not at
            // all. StreamState.Any means a concurrent append is not rejected here; the read at the
            // top is the only duplicate check.
            await _plumber.AppendEvents(stream, StreamState.Any, events, null, ct);
        }
        catch (Exception ex)
        {
            // The calendar event exists but is not recorded. The next attempt will find no
            // MeetingBooked and create a second calendar event — an orphan that needs cleaning up
            // by hand. Loud on purpose; do not soften this.
            _logger.LogError(ex, "Failed to append MeetingBooked for {BookingId}; calendar event {CalendarEventId} exists and is now orphaned until retried", id, calendarEventId);
            throw new BookingFaultException("booking_failed", "Could not complete the booking. Please try again.", HttpStatusCode.ServiceUnavailable);
        }

        _logger.LogInformation("MeetingBooked appended: {BookingId}, CalendarEventId={CalendarEventId}, tags={Tags}", id, calendarEventId, tags.Count);

        // This runs only after the booking is recorded, and it never throws. From here on the
        // result reports success even if the slot stays unconfirmed.
        await ConfirmSlotAsync(id, calendarEventId);

        return new MaterialisationResult(WasAlreadyBooked: false, CalendarEventId: calendarEventId, Booked: booked);
    }

    /// <summary>
    /// Cancel a meeting: cancel the calendar event, give the slot back, and record
    /// <see cref="MeetingCancelled"/>.
    ///
    /// <para><b>Idempotent.</b> The slot is freed before the cancellation is recorded, and a
    /// meeting that is already cancelled is not cancelled a second time.</para>
    /// </summary>
    public async Task<CancelResult> CancelAsync(BookingId id, string? reason, CancellationToken ct = default)
    {
        var stream = $"Booking-{id}";
        MeetingBooked? booked = null;
        // Every MeetingBooked is read and the last one wins, so later facts on the stream take
        // precedence.
        await foreach (var (b, _) in _plumber.ReadEventsOfType<MeetingBooked>(stream))
            booked = b;

        var alreadyCancelled = false;
        await foreach (var _ in _plumber.ReadEventsOfType<MeetingCancelled>(stream))
            alreadyCancelled = true;

        if (alreadyCancelled)
        {
            // Repeating the cancel must not create a second cancellation fact.
            _logger.LogInformation("Cancel {BookingId}: already cancelled — a no-op, not a second fact", id);
            // WasBooked still reports whether a booking was recorded, even though nothing is
            // done on this path.
            return new CancelResult(booked is not null, booked?.CalendarEventId, AlreadyCancelled: true);
        }

        // Calendar event first and best-effort. A calendar that refuses to delete (already gone,
        // already deleted by hand) must not leave the meeting un-cancelled — the booking fact is
        // what the business uses.
        if (booked is not null && !string.IsNullOrEmpty(booked.CalendarEventId))
        {
            try
            {
                await _calendarService.DeleteEventAsync(booked.CalendarEventId);
            }
            catch (Exception ex)
            {
                // The failure is only logged, so the cancellation goes ahead when the calendar
                // refuses the delete.
                _logger.LogWarning(ex, "Failed to delete calendar event {EventId} for booking {BookingId}",
                    booked.CalendarEventId, id);
            }
        }

        // The slot goes back regardless of where the cancellation itself fails afterwards — a
        // freed slot with a not-yet-recorded cancellation is exactly the safe intermediate state.
        if (!await _arbiter.TryReleaseAsync(id, "cancelled", ct))
        {
            throw new BookingFaultException(
                "cancel_failed",
                "Could not release the time slot. The meeting is still booked — please try again.",
                HttpStatusCode.ServiceUnavailable);
        }

        // When the release succeeds but no booking exists, the method returns without recording
        // anything.
        if (booked is null)
        {
            // The slot is freed, but there is no booking to cancel — the calendar event was
            // created but never recorded (the create path fails loudly when its append fails, so
            // this is rare). The hold is gone; there is no book status to flip here.
            _logger.LogInformation("Cancel {BookingId}: no MeetingBooked on the stream; hold released, nothing appended", id);
            return new CancelResult(WasBooked: false, CalendarEventId: null, AlreadyCancelled: false);
        }

        // This is reached only after the slot release succeeded. When the release fails, the
        // method throws before this line and records no cancellation.
        await _plumber.AppendEvents(stream, StreamState.Any, [new MeetingCancelled
        {
            Reason = reason,
            CalendarEventId = booked.CalendarEventId
        }], null, ct);

        _logger.LogInformation("MeetingCancelled appended: {BookingId} ({Reason})", id, reason);
        return new CancelResult(WasBooked: true, CalendarEventId: booked.CalendarEventId, AlreadyCancelled: false);
    }

    /// <summary>
    /// The bounded tag set for a meeting: the order reference first, then caller-supplied
    /// labels. Ordering matters only for determinism.
    /// </summary>
    static IReadOnlyList<ExternalReference> TagSetOf(MeetingIntent intent)
    {
        var set = new List<ExternalReference>();
        if (intent.Reference is { } r) set.Add(r);
        foreach (var t in intent.Tags)
            if (!set.Contains(t)) set.Add(t);

        // The reference counts toward the limit, and duplicates are removed first. A reference
        // plus 16 distinct tags makes 17 and is rejected; a reference repeated among 16 tags makes
        // 16 and passes.
        if (set.Count > BookMeeting.MaxTagsPerBooking)
            throw new BookingFaultException(
                "too_many_tags",
                $"A booking carries at most {BookMeeting.MaxTagsPerBooking} keys.",
                HttpStatusCode.BadRequest);
        return set;
    }

    /// <summary>
    /// Confirm the calendar's reservation for the booked slot with the created calendar event.
    /// </summary>
    async Task ConfirmSlotAsync(BookingId id, string calendarEventId)
    {
        // A few attempts. Losing this never fails the booking — but it is loud.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                // The aggregate is reloaded on every attempt, so a retry works on fresh state
                // rather than on the instance that failed to save.
                var calendar = await _plumber.Get<BookingCalendarAggregate>(CalendarId);
                // A missing hold is not retried. Another attempt would read the same state.
                if (!calendar.Holds(id))
                {
                    _logger.LogError("Calendar holds no reservation for booked {BookingId}; the slot is not protected", id);
                    return;
                }
                calendar.Confirm(id, calendarEventId, _clock.GetUtcNow());
                await _plumber.SaveChanges(calendar);
                return;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to confirm the slot for {BookingId} (attempt {Attempt})", id, attempt);
            }
        }
        // This is reached only after all three attempts threw.
        _logger.LogError("Could not confirm the slot for {BookingId}. The meeting is booked and in the calendar; the reservation will expire and availability falls back to the calendar sync", id);
    }
}
