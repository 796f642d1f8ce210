namespace EvraNix.Booking.ValueTypes;

/// <summary>
/// The key of a kind of meeting the administrator configures. The default value is the standard
/// meeting, the one a caller gets when it names no type.
/// </summary>
public readonly record struct MeetingTypeKey : IParsable<MeetingTypeKey>
{
    public static readonly MeetingTypeKey Standard = new("standard");
    public static readonly MeetingTypeKey Demo = new("demo");

    private readonly string _value;

    private MeetingTypeKey(string value) => _value = value;

    public string Value => _value ?? "standard";

    public bool Equals(MeetingTypeKey other) => Value == other.Value;

    public override int GetHashCode() => Value.GetHashCode();

    public override string ToString() => Value;

    public static MeetingTypeKey Parse(string s, IFormatProvider provider) =>
        TryParse(s, provider, out var key) ? key : throw new FormatException("A meeting type key must not be blank.");

    /// <summary>A blank key does not parse.</summary>
    public static bool TryParse(string s, IFormatProvider provider, out MeetingTypeKey result)
    {
        result = string.IsNullOrWhiteSpace(s) ? default : new MeetingTypeKey(s.Trim());
        return !string.IsNullOrWhiteSpace(s);
    }
}
