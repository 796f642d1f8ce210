namespace EvraNix.Booking.ValueTypes;

/// <summary>A meeting's span in the calendar's wall-clock time, from Start up to (not including) End.</summary>
public readonly record struct MeetingWindow(DateTime Start, DateTime End)
{
    public static MeetingWindow For(DateOnly date, TimeOnly time, TimeSpan duration)
    {
        var start = date.ToDateTime(time);
        return new MeetingWindow(start, start + duration);
    }

    public MeetingWindow Pad(TimeSpan before, TimeSpan after) => new(Start - before, End + after);

    /// <summary>Half-open: a window ending at 12:30 does not overlap one starting at 12:30.</summary>
    public bool Overlaps(MeetingWindow other) => Start < other.End && other.Start < End;

    public override string ToString() => $"{Start:yyyy-MM-dd HH:mm}–{End:HH:mm}";
}
