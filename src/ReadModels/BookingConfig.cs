using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.ReadModels;

/// <summary>
/// Operational configuration for the booking read model: meeting length, the quiet gaps
/// (buffer) kept around each borrowed slot so meetings have decompression space, the
/// minimum advance-notice floor, and the rolling booking horizon.
/// </summary>
public record BookingConfig(
    TimeSpan MeetingDuration,
    TimeSpan GapBefore,
    TimeSpan GapAfter,
    TimeSpan MinAdvanceTime,
    int MaxDaysAhead,
    string TimeZone,
    IReadOnlyList<MeetingTypeSpec>? MeetingTypes = null)
{
    /// <summary>Defaults: 30-minute meeting, 15-min buffer either side, 4-hour advance floor, 14-day horizon.</summary>
    public static readonly BookingConfig Default = new(
        MeetingDuration: TimeSpan.FromMinutes(30),
        GapBefore: TimeSpan.FromMinutes(15),
        GapAfter: TimeSpan.FromMinutes(15),
        MinAdvanceTime: TimeSpan.FromHours(4),
        MaxDaysAhead: 14,
        TimeZone: "Europe/Warsaw",
        MeetingTypes:
        [
            new MeetingTypeSpec(MeetingTypeKey.Standard, TimeSpan.FromMinutes(30)),
            new MeetingTypeSpec(MeetingTypeKey.Demo, TimeSpan.FromMinutes(60)),
        ]);

    /// <summary>The configured list, or — when unset — just the Standard type at
    /// <see cref="MeetingDuration"/>, so a config with no explicit types still behaves as
    /// before.</summary>
    public IReadOnlyList<MeetingTypeSpec> Types =>
        MeetingTypes is { Count: > 0 } list
            ? list
            : [new MeetingTypeSpec(MeetingTypeKey.Standard, MeetingDuration)];

    /// <summary>True when a type of this kind is configured.</summary>
    public bool HasType(MeetingTypeKey key) =>
        Types.Any(t => t.Key == key);

    /// <summary>Duration of a configured kind; throws for an unknown kind (a booking of
    /// a kind the host chose not to provision is a programming error, fail fast).</summary>
    public TimeSpan DurationFor(MeetingTypeKey key)
    {
        // Types is never empty: an unset or empty MeetingTypes yields Standard at MeetingDuration,
        // so an unconfigured Standard key still resolves. If two specs share a key, the first in
        // list order wins and later ones are ignored.
        foreach (var t in Types)
            if (t.Key == key) return t.Duration;
        // The message lists every configured key, e.g. "Configured: Standard, Demo" for the
        // Default config, so a caller can see which kinds the host provisioned; Types is re-read
        // here, which with no MeetingTypes builds a fresh one-element list again.
        throw new ArgumentOutOfRangeException(nameof(key), $"No meeting type '{key}' is configured. Configured: {string.Join(", ", Types.Select(t => t.Key))}.");
    }
}
