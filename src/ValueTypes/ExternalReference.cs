namespace EvraNix.Booking.ValueTypes;

/// <summary>
/// A handle on a record in another system, written <c>kind:value</c>, e.g. <c>offer:pe-3f2a</c>.
/// </summary>
public readonly record struct ExternalReference(string Kind, string Value) : IParsable<ExternalReference>
{
    public override string ToString() => $"{Kind}:{Value}";

    public static ExternalReference Parse(string s, IFormatProvider provider) =>
        TryParse(s, provider, out var reference) ? reference : throw new FormatException($"'{s}' is not kind:value.");

    /// <summary>Text without both a kind and a value around the first colon does not parse.</summary>
    public static bool TryParse(string s, IFormatProvider provider, out ExternalReference result)
    {
        result = default;
        var colon = s?.IndexOf(':') ?? -1;
        if (colon < 0) return false;
        var kind = s[..colon].Trim();
        var value = s[(colon + 1)..].Trim();
        if (kind.Length == 0 || value.Length == 0) return false;
        result = new ExternalReference(kind, value);
        return true;
    }
}
