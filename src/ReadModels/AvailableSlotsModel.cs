/*
 * Answers slot queries by taking the last synced availability bitmap and, at query time, marking
 * busy every slot that BookingCalendarModel still holds. The stored bitmap itself is never changed
 * by holds. The bitmap spans 31 days of 96 fifteen-minute atoms. Configuration comes from
 * BookingConfigured events. Each query snapshots the config, resolves its time zone, converts the
 * duration and gaps to atoms and delegates the slot search to
 * AvailabilityBitmap.GetAvailableSlotsForDate.
 */
using MicroPlumberd;
using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.ReadModels;

[EventHandler]
public class AvailableSlotsModel : IEventHandler, ITypeRegister
{
    /// <summary>
    /// A default value has null Bits, which every query treats as nothing synced yet.
    /// </summary>
    private AvailabilityBitmap _bitmap;
    private readonly BookingCalendarModel _calendar;
    /// <summary>
    /// Guards reads and writes of _bitmap and the write of _config in the event handlers.
    /// </summary>
    private readonly object _lock = new();
    private readonly TimeProvider _clock;

    /// <summary>
    /// Queries run against BookingConfig.Default until the first BookingConfigured event arrives.
    /// </summary>
    private BookingConfig _config = BookingConfig.Default;

    public AvailableSlotsModel(BookingCalendarModel calendar, TimeProvider? clock = null)
    {
        _calendar = calendar;
        // An injected TimeProvider lets tests pin "now"; otherwise the system clock is used.
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// Returns the bitmap exactly as synced; held slots are carved out only inside CurrentBitmap.
    /// </summary>
    public AvailabilityBitmap Bitmap { get { lock (_lock) return _bitmap; } }

    /// <summary>
    /// These use the configured MeetingDuration, while the queries below use
    /// DurationFor(meetingType).
    /// </summary>
    internal int MeetingAtoms => AvailabilityBitmap.DurationToAtoms(_config.MeetingDuration);
    internal int GapBeforeAtoms => AvailabilityBitmap.DurationToAtoms(_config.GapBefore);
    internal int GapAfterAtoms => AvailabilityBitmap.DurationToAtoms(_config.GapAfter);

    private Task Given(Metadata m, AvailabilitySynced ev)
    {
        // A sync replaces the whole bitmap rather than merging into it.
        lock(_lock)
            _bitmap = ev.Availability;
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, BookingConfigured ev)
    {
        lock(_lock)
            _config = new BookingConfig(ev.MeetingDuration, ev.GapBefore, ev.GapAfter, ev.MinAdvanceTime, ev.MaxDaysAhead, ev.TimeZone, ev.MeetingTypes);
        return Task.CompletedTask;
    }

    // --- Query API ---

    public IReadOnlyList<DateOnly> GetAvailableDates(MeetingTypeKey meetingType = default)
    {
        // Read once, so every value used in this call comes from the same config even if an event
        // lands mid-query.
        var cfg = _config;
        if (!cfg.HasType(meetingType))
            return [];

        // FindSystemTimeZoneById throws when the configured id is not known on the host.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(cfg.TimeZone);
        var now = _clock.GetUtcNow();
        int dur = AvailabilityBitmap.DurationToAtoms(cfg.DurationFor(meetingType));
        int before = AvailabilityBitmap.DurationToAtoms(cfg.GapBefore);
        int after = AvailabilityBitmap.DurationToAtoms(cfg.GapAfter);
        var lastSchedulable = LastBookableDate(cfg);

        var dates = new List<DateOnly>();
        foreach (var bitmap in GetBitmaps(now))
        {
            // Walks the 31 days the bitmap covers and stops at the horizon. For example, with the
            // window starting today and MaxDaysAhead 14, days 0 to 14 are checked and the loop
            // breaks at d = 15.
            for (int d = 0; d < 31; d++)
            {
                var date = bitmap.StartDate.AddDays(d);
                if (date > lastSchedulable) break;
                // A date is listed when at least one slot fits the duration plus both gaps and
                // respects MinAdvanceTime relative to now.
                if (bitmap.GetAvailableSlotsForDate(date, dur, before, after, now, cfg.MinAdvanceTime, tz).Count > 0)
                    dates.Add(date);
            }
        }
        return dates;
    }

    public IReadOnlyList<TimeOnly> GetAvailableSlots(DateOnly date, MeetingTypeKey meetingType = default)
    {
        var cfg = _config;
        // Unknown meeting types and dates past the horizon give an empty list before any bitmap
        // work.
        if (!cfg.HasType(meetingType) || date > LastBookableDate(cfg)) return [];
        var tz = TimeZoneInfo.FindSystemTimeZoneById(cfg.TimeZone);
        var now = _clock.GetUtcNow();
        int dur = AvailabilityBitmap.DurationToAtoms(cfg.DurationFor(meetingType));
        int before = AvailabilityBitmap.DurationToAtoms(cfg.GapBefore);
        int after = AvailabilityBitmap.DurationToAtoms(cfg.GapAfter);
        // Null when nothing is synced or the date falls outside the bitmap's 31 days.
        var bitmap = FindBitmapForDate(date, now);
        if (bitmap is null) return [];
        return bitmap.Value.GetAvailableSlotsForDate(date, dur, before, after, now, cfg.MinAdvanceTime, tz);
    }

    public IReadOnlyList<DateTimeOffset> GetAvailableSlotsAsDateTimeOffset(DateOnly date, MeetingTypeKey meetingType = default)
    {
        var times = GetAvailableSlots(date, meetingType);
        var tz = TimeZoneInfo.FindSystemTimeZoneById(_config.TimeZone);
        return times.Select(t =>
        {
            // Each local time is paired with the offset the configured zone has at that wall-clock
            // time, so slots on either side of a DST change get different offsets.
            var local = date.ToDateTime(t);
            var offset = tz.GetUtcOffset(local);
            return new DateTimeOffset(local, offset);
        }).ToList();
    }

    public bool IsSlotAvailable(DateOnly date, TimeOnly time, MeetingTypeKey meetingType = default)
    {
        var cfg = _config;
        if (!cfg.HasType(meetingType) || date > LastBookableDate(cfg)) return false;
        var now = _clock.GetUtcNow();
        var bitmap = FindBitmapForDate(date, now);
        if (bitmap is null) return false;
        // Cheap single-atom test first; the full slot computation below runs only when the start
        // atom is free.
        if (!bitmap.Value.IsAvailable(date, time)) return false;
        // Reuses GetAvailableSlots so duration, gaps, minimum advance and horizon all apply, not
        // just the start atom.
        return GetAvailableSlots(date, meetingType).Contains(time);
    }

    /// <summary>The last day a meeting could fit within MaxDaysAhead from now.</summary>
    private DateOnly LastBookableDate(BookingConfig config) =>
        DateOnly.FromDateTime(_clock.GetUtcNow().UtcDateTime).AddDays(config.MaxDaysAhead);

    /// <summary>Live atomic availability on <paramref name="now"/>: the latest confirmed bitmap with every hold not past its lease carved back out.</summary>
    private AvailabilityBitmap? FindBitmapForDate(DateOnly date, DateTimeOffset now)
    {
        var effective = CurrentBitmap(now);
        if (effective is null || effective.Value.Bits is null) return null;
        // The day offset must be 0 to 30 to lie inside the bitmap.
        int offset = date.DayNumber - effective.Value.StartDate.DayNumber;
        if (offset < 0 || offset >= 31) return null;
        return effective;
    }

    private IReadOnlyList<AvailabilityBitmap> GetBitmaps(DateTimeOffset now)
    {
        var effective = CurrentBitmap(now);
        // Yields zero or one bitmap, so GetAvailableDates simply finds nothing when unsynced.
        return effective is null || effective.Value.Bits is null ? Array.Empty<AvailabilityBitmap>() : [effective.Value];
    }

    private AvailabilityBitmap? CurrentBitmap(DateTimeOffset now)
    {
        AvailabilityBitmap b;
        // Copied under the lock, then worked on outside it. MarkBusy's result is assigned back to
        // the local, so the stored bitmap is left unchanged.
        lock (_lock)
            b = _bitmap;
        if (b.Bits is null) return null;

        foreach (var slot in _calendar.HeldSlots(now))
        {
            int offset = slot.Date.DayNumber - b.StartDate.DayNumber;
            if (offset < 0 || offset >= 31) continue;
            // Index of the atom in which the start falls; for example, 09:30 gives (540 + 30) / 15
            // = 38.
            int idx = (slot.Time.Hour * 60 + slot.Time.Minute) / 15;
            // Rounds the duration up to whole atoms; for example, 50 minutes gives ceiling(3.33) =
            // 4.
            int atoms = (int)Math.Ceiling(slot.Duration.TotalMinutes / 15d);
            // Atoms left to the end of the 31-day window. On the last day (offset 30) at idx 94,
            // this gives 2976 - 2974 = 2, so a longer hold is cut at the window edge.
            int remaining = 96 * 31 - (offset * 96 + idx);
            atoms = Math.Min(atoms, remaining);
            // A hold starting inside the window always has at least one atom left, so this mainly
            // skips zero-length holds.
            if (atoms > 0)
                b = b.MarkBusy(slot.Date, slot.Time, atoms);
        }
        return b;
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case AvailabilitySynced e: await Given(m, e); break;
            case BookingConfigured e: await Given(m, e); break;
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }
    /// <summary>
    /// Lists exactly the two events the switch in Given handles.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types =>
        [typeof(AvailabilitySynced), typeof(BookingConfigured)];
}
