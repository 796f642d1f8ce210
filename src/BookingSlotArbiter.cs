/*
 * Reserves, reads back and releases booking slots held in one event-sourced calendar aggregate.
 * ReserveAsync checks the meeting type, date window, 15-minute grid, live availability and minimum
 * notice, then loads the calendar, asks it to place a hold and saves the new events.
 * TryGetHoldAsync and TryReleaseAsync work on the same calendar stream. Every call and every retry
 * reloads the aggregate rather than keeping a copy between calls.
 */
using System.Net;
using KurrentDB.Client;
using MicroPlumberd;
using Microsoft.Extensions.Logging;
using EvraNix.Booking.Commands;
using EvraNix.Booking.Domain;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;
using Microsoft.Extensions.Options;

namespace EvraNix.Booking;

public sealed class BookingSlotArbiter : IBookingSlotArbiter
{
    private readonly IPlumberInstance _plumber;
    private readonly AvailableSlotsModel _slotsModel;
    private readonly BookingConfigModel _configModel;
    private readonly ILogger<BookingSlotArbiter> _logger;
    private readonly BookingOptions _options;
    private readonly TimeProvider _clock;

    public BookingSlotArbiter(
        IPlumberInstance plumber,
        AvailableSlotsModel slotsModel,
        BookingConfigModel configModel,
        IOptions<BookingOptions> options,
        ILogger<BookingSlotArbiter> logger,
        TimeProvider? clock = null)
    {
        _plumber = plumber;
        _slotsModel = slotsModel;
        _configModel = configModel;
        _logger = logger;
        _options = options.Value;
        // Tests can pass a fixed TimeProvider so that the date window, the notice check and the
        // hold's time are all computed against a known now.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// The id is rebuilt on each access from the configured stream id, so every load and save here
    /// targets the same calendar stream.
    /// </summary>
    private BookingCalendarId CalendarId => new(_options.StreamId);

    /// <summary>
    /// Every refusal is thrown as a BookingFaultException that carries a code, a message and an
    /// HTTP status.
    /// </summary>
    public async Task<SlotHold> ReserveAsync(BookingId id, DateOnly date, TimeOnly time, MeetingTypeKey meetingType, CancellationToken ct = default)
    {
        var cfg = _configModel.Config;
        if (!cfg.HasType(meetingType))
        {
            _logger.LogWarning("Reserve refused: invalid_meeting_type ({BookingId}, Type={MeetingType})", id, meetingType);
            throw new BookingFaultException("invalid_meeting_type", "That kind of meeting is not available.", HttpStatusCode.BadRequest);
        }
        var duration = cfg.DurationFor(meetingType);

        // The window is inclusive at both ends, so with MaxDaysAhead 30 and today the 1st, dates
        // from the 1st through the 31st pass.
        var today = DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime);
        if (date < today || date > today.AddDays(cfg.MaxDaysAhead))
        {
            _logger.LogWarning("Reserve refused: invalid_date ({BookingId}, Date={Date})", id, date);
            throw new BookingFaultException("invalid_date", $"Date must be within the next {cfg.MaxDaysAhead} days.", HttpStatusCode.BadRequest);
        }
        // Only minutes 0, 15, 30 and 45 with zero seconds pass, so 10:20 fails because 20 % 15 is
        // 5.
        if (time.Minute % 15 != 0 || time.Second != 0)
        {
            _logger.LogWarning("Reserve refused: invalid_time ({BookingId}, Time={Time})", id, time);
            throw new BookingFaultException("invalid_time", "Time must be on a 15-minute boundary.", HttpStatusCode.BadRequest);
        }

        // Fast, lock-free rejection against the live availability view; the write
        // recheck below is the authoritative one.
        if (!_slotsModel.IsSlotAvailable(date, time, meetingType))
        {
            _logger.LogWarning("Reserve refused: slot_taken ({BookingId}, {Date} {Time}, type={MeetingType})", id, date, time, meetingType);
            throw new BookingFaultException("slot_taken", "This slot was just taken. Please choose another time.", HttpStatusCode.Conflict);
        }

        var tz = _configModel.TimeZone;
        // The wall-clock time is paired with the configured zone's offset at that moment, so 10:00
        // in a zone at +02:00 compares below as 08:00 UTC.
        var slotStart = new DateTimeOffset(date.ToDateTime(time), tz.GetUtcOffset(date.ToDateTime(time)));
        var now = _clock.GetUtcNow();
        var timeUntilSlot = new DateTimeOffset(slotStart.UtcDateTime, TimeSpan.Zero) - now;
        // A same-day slot can pass the date check above and still be refused here, because this
        // check uses the slot's real instant.
        if (timeUntilSlot < cfg.MinAdvanceTime)
        {
            _logger.LogWarning("Reserve refused: too_close ({BookingId}, slot={SlotUtc}, now={Now})", id, slotStart.UtcDateTime, now);
            throw new BookingFaultException("too_close", $"Please choose a slot at least {cfg.MinAdvanceTime.TotalHours:0} hours from now.", HttpStatusCode.BadRequest);
        }

        // One load-and-retry sequence; two concurrent reserves serialise on the calendar
        // stream, so the loser sees the winner's hold and is refused as slot_taken.
        var attempt = 0;
        // The loop ends only by returning or throwing. A first version conflict raises attempt to
        // 1 and loops, and a second one reaches the last handler, so saving is tried at most
        // twice.
        while (true)
        {
            // The retry reloads the calendar so that it sees events the competing writer appended.
            var calendar = await _plumber.Get<BookingCalendarAggregate>(CalendarId);
            try
            {
                // A clash with an existing hold surfaces as SlotConflictException, which is
                // handled below.
                calendar.Reserve(id, date, time, duration, meetingType, cfg.GapBefore, cfg.GapAfter,
                    _clock.GetUtcNow(), _options.ReservationLease);
                // When Reserve raised no event, the code treats the call as a repeat of an earlier
                // reserve for this booking and returns without saving.
                if (!calendar.HasPendingChanges)
                {
                    _logger.LogInformation("Slot already held by {BookingId}: {Date} {Time} — repeat reserve, no new event",
                        id, date, time);
                    return new SlotHold(id, date, time, duration, meetingType, true);
                }
                // Optimistic-concurrency guard: the calendar was loaded above and still
                // carries its expected version, so two replicas racing to book the same
                // slot cannot both append — the loser gets WrongExpectedVersionException.
                await _plumber.SaveChanges(calendar);
                _logger.LogInformation("Slot reserved for {BookingId}: {Date} {Time} ({Duration}, type={MeetingType})",
                    id, date, time, duration, meetingType);
                return new SlotHold(id, date, time, duration, meetingType, WasAlreadyHeld: false);
            }
            catch (SlotConflictException ex)
            {
                _logger.LogWarning("Reserve rejected: slot_taken ({BookingId}) — {Reason}", id, ex.Message);
                throw new BookingFaultException("slot_taken", "This slot was just taken. Please choose another time.", HttpStatusCode.Conflict);
            }
            catch (WrongExpectedVersionException) when (attempt < 1)
            {
                _logger.LogInformation("Concurrent calendar write while reserving {BookingId}; retrying once", id);
                attempt++;
            }
            catch (WrongExpectedVersionException)
            {
                _logger.LogWarning("Concurrent calendar write while reserving {BookingId}; giving up as slot_taken", id);
                throw new BookingFaultException("slot_taken", "This slot was just taken. Please choose another time.", HttpStatusCode.Conflict);
            }
        }
    }

    /// <summary>
    /// A hold that still exists but is not held at the current time is reported as null, the same
    /// as no hold.
    /// </summary>
    public async Task<SlotHold?> TryGetHoldAsync(BookingId id, CancellationToken ct = default)
    {
        var calendar = await _plumber.Get<BookingCalendarAggregate>(CalendarId);
        var h = calendar.HoldOf(id);
        if (h is null || !h.IsHeldAt(_clock.GetUtcNow())) return null;
        return new SlotHold(id, h.Date, h.Time, h.Duration, h.MeetingType, true);
    }

    /// <summary>
    /// The method returns true both after a release and when no hold remained. It returns false
    /// only after all three attempts threw.
    /// </summary>
    public async Task<bool> TryReleaseAsync(BookingId id, string reason, CancellationToken ct = default)
    {
        // Up to three load-and-save attempts, so a failing or concurrent write to the
        // calendar stream does not abort the release at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            try
            {
                var calendar = await _plumber.Get<BookingCalendarAggregate>(CalendarId);
                calendar.Release(id, reason); // no-op when no hold remains
                if (!calendar.HasPendingChanges) return true; // nothing held
                await _plumber.SaveChanges(calendar);
                _logger.LogInformation("Slot released for {BookingId}: {Reason}", id, reason);
                return true;
            }
            catch (Exception ex)
            {
                // Load, release and save failures are all caught here, so the next attempt starts
                // from a fresh load.
                _logger.LogWarning(ex, "Failed to release the slot for {BookingId} (attempt {Attempt})", id, attempt);
            }
        }
        _logger.LogError("Could not release the slot for {BookingId} ({Reason})", id, reason);
        return false;
    }
}

/// <summary>
/// WasAlreadyHeld is false only for a hold that ReserveAsync has just saved; repeat reserves and
/// TryGetHoldAsync set it to true.
/// </summary>
public sealed record SlotHold(BookingId BookingId, DateOnly Date, TimeOnly Time, TimeSpan Duration, MeetingTypeKey MeetingType, bool WasAlreadyHeld);

/// <summary>Result of cancelling a booking.</summary>
public sealed record CancelResult(
    bool WasBooked,
    string? CalendarEventId,
    bool AlreadyCancelled);

/// <summary>Result of materialising a booking.</summary>
public sealed record MaterialisationResult(bool WasAlreadyBooked, string? CalendarEventId, Events.MeetingBooked Booked);
