namespace EvraNix.Booking.ValueTypes;

/// <summary>
/// Identifies one booking. Its text is the Guid's, so it names the booking's own stream,
/// <c>Booking-{id}</c>, and parses back from it.
/// </summary>
public readonly record struct BookingId(Guid Value) : IParsable<BookingId>
{
    public static BookingId New() => new(Guid.NewGuid());

    public override string ToString() => Value.ToString();

    public static BookingId Parse(string s, IFormatProvider provider) => new(Guid.Parse(s, provider));

    public static bool TryParse(string s, IFormatProvider provider, out BookingId result)
    {
        var parsed = Guid.TryParse(s, provider, out var value);
        result = new(value);
        return parsed;
    }
}
