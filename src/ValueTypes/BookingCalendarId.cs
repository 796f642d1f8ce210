namespace EvraNix.Booking.ValueTypes;

/// <summary>
/// Identifies the single availability calendar; wraps the stream id derived from the mailbox.
/// </summary>
public readonly record struct BookingCalendarId(Guid Value)
{
    public override string ToString() => Value.ToString();
}
