using EvraNix.Booking.Domain;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Tests;

public class ValueTypeTests
{
    static readonly DateOnly Monday = new(2027, 3, 1);
    static readonly TimeZoneInfo Utc = TimeZoneInfo.Utc;
    static readonly DateTimeOffset LongBefore = new(2027, 1, 1, 0, 0, 0, TimeSpan.Zero);

    [Fact]
    public void Bitmap_offers_starts_whose_meeting_and_gaps_are_free_after_the_notice()
    {
        // Free 09:00-11:00 only on that day.
        var bitmap = AvailabilityBitmap.Create(Monday, allFree: true)
            .MarkBusy(Monday, TimeOnly.MinValue, 36).MarkBusy(Monday, new TimeOnly(11, 0), 52);

        // Atoms are quarter hours: 36 from 00:00 end at 09:00 and 52 from 11:00 end at midnight. A
        // 2-atom meeting with no gaps can start last at 10:30.
        var plain = bitmap.GetAvailableSlotsForDate(Monday, 2, 0, 0, LongBefore, TimeSpan.Zero, Utc);
        Assert.Equal(new TimeOnly(9, 0), plain[0]);
        Assert.Equal(new TimeOnly(10, 30), plain[^1]);

        // One gap atom each side: the meeting moves in by a quarter at both ends.
        var gapped = bitmap.GetAvailableSlotsForDate(Monday, 2, 1, 1, LongBefore, TimeSpan.Zero, Utc);
        // 10:15 is last because its meeting ends at 10:45 and the trailing gap atom ends at 11:00.
        Assert.Equal([new TimeOnly(9, 15), new TimeOnly(9, 30), new TimeOnly(9, 45), new TimeOnly(10, 0), new TimeOnly(10, 15)], gapped);

        // Minimum notice counts from now in the calendar's zone: 08:00 plus two hours leaves 10:00 on.
        var now = new DateTimeOffset(2027, 3, 1, 8, 0, 0, TimeSpan.Zero);
        var notice = bitmap.GetAvailableSlotsForDate(Monday, 2, 0, 0, now, TimeSpan.FromHours(2), Utc);
        Assert.Equal(new TimeOnly(10, 0), notice[0]);

        Assert.True(bitmap.IsAvailable(Monday, new TimeOnly(9, 0)));
        Assert.False(bitmap.IsAvailable(Monday, new TimeOnly(11, 0)));
        // Partial atoms round up: 40 minutes needs 3 quarters.
        Assert.Equal(3, AvailabilityBitmap.DurationToAtoms(TimeSpan.FromMinutes(40)));
        // A date 31 days on lies outside the bitmap and yields no slots instead of throwing.
        Assert.Empty(AvailabilityBitmap.Create(Monday, true).GetAvailableSlotsForDate(Monday.AddDays(31), 2, 0, 0, LongBefore, TimeSpan.Zero, Utc));
    }

    [Fact]
    public void Bitmap_marks_within_its_31_days_only_and_compares_by_bits()
    {
        var bitmap = AvailabilityBitmap.Create(Monday, allFree: true);
        var lastDay = Monday.AddDays(30);

        // The bitmap spans 31 days: one atom at 23:45 on the last day fits, but two would run past
        // its end.
        Assert.False(bitmap.MarkBusy(lastDay, new TimeOnly(23, 45), 1).IsAvailable(lastDay, new TimeOnly(23, 45)));
        Assert.Throws<ArgumentOutOfRangeException>(() => bitmap.MarkBusy(lastDay, new TimeOnly(23, 45), 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => bitmap.MarkBusy(Monday.AddDays(31), TimeOnly.MinValue, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => bitmap.MarkBusy(Monday.AddDays(-1), TimeOnly.MinValue, 1));

        // Bitmaps compare by their bits, so two built alike are equal.
        Assert.True(bitmap == AvailabilityBitmap.Create(Monday, allFree: true));
        Assert.True(bitmap != bitmap.MarkBusy(Monday, TimeOnly.MinValue, 1));
        // MarkBusy returns a new bitmap and leaves this one unchanged.
        Assert.True(bitmap.IsAvailable(Monday, TimeOnly.MinValue));
    }

    [Fact]
    public void Windows_overlap_on_half_open_intervals()
    {
        // Windows are half-open: 12:00-12:30 does not overlap one that starts at 12:30.
        var noon = MeetingWindow.For(Monday, new TimeOnly(12, 0), TimeSpan.FromMinutes(30));

        Assert.False(noon.Overlaps(MeetingWindow.For(Monday, new TimeOnly(12, 30), TimeSpan.FromMinutes(30))));
        Assert.True(noon.Overlaps(MeetingWindow.For(Monday, new TimeOnly(12, 15), TimeSpan.FromMinutes(30))));
        // A 15-minute pad after the window makes the touching window overlap.
        Assert.True(noon.Pad(TimeSpan.Zero, TimeSpan.FromMinutes(15))
            .Overlaps(MeetingWindow.For(Monday, new TimeOnly(12, 30), TimeSpan.FromMinutes(30))));
    }

    [Fact]
    public void References_and_meeting_type_keys_parse_only_when_complete()
    {
        Assert.True(ExternalReference.TryParse("offer:pe-3f2a", null, out var reference));
        Assert.Equal(("offer", "pe-3f2a"), (reference.Kind, reference.Value));
        Assert.Equal("offer:pe-3f2a", reference.ToString());
        // Both kind and value must be non-blank around the colon; empty, null and whitespace all
        // fail.
        foreach (var bad in new[] { "offer", ":pe-3f2a", "offer:", " : ", "", null })
            Assert.False(ExternalReference.TryParse(bad, null, out _));

        Assert.True(MeetingTypeKey.TryParse("demo", null, out var demo));
        Assert.Equal(MeetingTypeKey.Demo, demo);
        Assert.False(MeetingTypeKey.TryParse("  ", null, out _));

        var id = BookingId.New();
        Assert.Equal(id, BookingId.Parse(id.ToString(), null));
    }

    [Fact]
    public void Calendar_reserve_refuses_overlaps_from_other_bookings_only()
    {
        var calendar = new BookingCalendarAggregate(new BookingCalendarId(Guid.NewGuid()));
        var now = DateTimeOffset.UtcNow;
        var lease = TimeSpan.FromMinutes(5);
        var first = BookingId.New();
        // Zero gaps and a 5-minute lease; the instant `at` decides whether earlier holds still
        // count.
        void Reserve(BookingId id, int hour, int minute, DateTimeOffset at) => calendar.Reserve(id, Monday,
            new TimeOnly(hour, minute), TimeSpan.FromMinutes(30), MeetingTypeKey.Standard, TimeSpan.Zero, TimeSpan.Zero, at, lease);

        Reserve(first, 12, 0, now);
        // Clears pending changes, so the next check sees only what the repeated Reserve appended.
        calendar.AckCommitted();

        // The same booking asking again appends nothing.
        Reserve(first, 12, 0, now);
        Assert.False(calendar.HasPendingChanges);

        // Another booking overlapping the hold is refused; an adjacent one is not.
        Assert.Throws<SlotConflictException>(() => Reserve(BookingId.New(), 12, 15, now));
        var adjacent = BookingId.New();
        Reserve(adjacent, 12, 30, now);
        Assert.True(calendar.HasPendingChanges);
        calendar.AckCommitted();

        // Once the first hold's lease has run out, it blocks nothing, and it can no longer be
        // confirmed over the booking that took its place; a lapsed hold nothing overlaps can.
        Reserve(BookingId.New(), 11, 45, now + lease);
        Assert.True(calendar.HasPendingChanges);
        Assert.Throws<SlotConflictException>(() => calendar.Confirm(first, "event-1", now + lease));
        // The 12:30 hold overlaps nothing newer, so it can still be confirmed after its lease.
        calendar.Confirm(adjacent, "event-2", now + lease);
    }
}
