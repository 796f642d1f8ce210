namespace EvraNix.Booking.ValueTypes;

/// <summary>
/// Free and busy time over 31 days from <see cref="StartDate"/>, in 15-minute atoms (96 a day) of
/// the calendar's wall-clock time. A true bit is a free atom. Immutable: MarkBusy returns a copy.
/// Two bitmaps are equal when they start on the same day and hold the same bits.
/// </summary>
public readonly struct AvailabilityBitmap : IEquatable<AvailabilityBitmap>
{
    private const int Days = 31;
    private const int AtomsPerDay = 96;
    private const int AtomMinutes = 15;

    private AvailabilityBitmap(DateOnly startDate, bool[] bits)
    {
        StartDate = startDate;
        Bits = bits;
    }

    public DateOnly StartDate { get; }

    /// <summary>Null in the default value, which has no availability at all.</summary>
    public bool[] Bits { get; }

    public static AvailabilityBitmap Create(DateOnly startDate, bool allFree)
    {
        var bits = new bool[Days * AtomsPerDay];
        Array.Fill(bits, allFree);
        return new AvailabilityBitmap(startDate, bits);
    }

    /// <summary>Whole atoms, rounded up: 40 minutes take 3.</summary>
    public static int DurationToAtoms(TimeSpan duration) => (int)Math.Ceiling(duration.TotalMinutes / AtomMinutes);

    /// <summary>Marks <paramref name="atoms"/> atoms busy from the given start; throws when any of
    /// them falls outside the 31 days.</summary>
    public AvailabilityBitmap MarkBusy(DateOnly date, TimeOnly time, int atoms)
    {
        var start = IndexOf(date, time);
        if (start < 0 || atoms < 0 || start + atoms > Bits.Length)
            throw new ArgumentOutOfRangeException(nameof(atoms),
                $"{atoms} atoms from {date:yyyy-MM-dd} {time:HH:mm} fall outside the {Days} days from {StartDate:yyyy-MM-dd}.");
        var bits = (bool[])Bits.Clone();
        Array.Fill(bits, false, start, atoms);
        return new AvailabilityBitmap(StartDate, bits);
    }

    public bool IsAvailable(DateOnly date, TimeOnly time) => IsFree(IndexOf(date, time));

    /// <summary>
    /// The start times on <paramref name="date"/> whose meeting atoms and gap atoms are all free and
    /// that start, in <paramref name="timeZone"/>, at least <paramref name="minAdvance"/> after
    /// <paramref name="now"/>. A meeting does not run past midnight.
    /// </summary>
    public IReadOnlyList<TimeOnly> GetAvailableSlotsForDate(DateOnly date, int meetingAtoms, int gapBeforeAtoms,
        int gapAfterAtoms, DateTimeOffset now, TimeSpan minAdvance, TimeZoneInfo timeZone)
    {
        var slots = new List<TimeOnly>();
        var dayStart = IndexOf(date, TimeOnly.MinValue);
        if (dayStart < 0) return slots;
        for (var atom = 0; atom + meetingAtoms <= AtomsPerDay; atom++)
        {
            if (!AllFree(dayStart + atom - gapBeforeAtoms, gapBeforeAtoms + meetingAtoms + gapAfterAtoms)) continue;
            var time = TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(atom * AtomMinutes));
            var local = date.ToDateTime(time);
            if (new DateTimeOffset(local, timeZone.GetUtcOffset(local)) - now < minAdvance) continue;
            slots.Add(time);
        }
        return slots;
    }

    /// <summary>The atom index of a date and time, or -1 outside the 31 days.</summary>
    private int IndexOf(DateOnly date, TimeOnly time)
    {
        var day = date.DayNumber - StartDate.DayNumber;
        if (Bits is null || day < 0 || day >= Days) return -1;
        return day * AtomsPerDay + (time.Hour * 60 + time.Minute) / AtomMinutes;
    }

    private bool IsFree(int index) => index >= 0 && index < Bits.Length && Bits[index];

    private bool AllFree(int from, int count)
    {
        for (var i = from; i < from + count; i++)
            if (!IsFree(i)) return false;
        return true;
    }

    public bool Equals(AvailabilityBitmap other) =>
        StartDate == other.StartDate && (Bits ?? []).AsSpan().SequenceEqual(other.Bits ?? []);

    public override bool Equals(object obj) => obj is AvailabilityBitmap other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(StartDate, Bits?.Count(free => free));

    public static bool operator ==(AvailabilityBitmap left, AvailabilityBitmap right) => left.Equals(right);

    public static bool operator !=(AvailabilityBitmap left, AvailabilityBitmap right) => !left.Equals(right);
}
