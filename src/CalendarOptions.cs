#nullable enable
namespace EvraNix.Booking;

/// <summary>
/// Selects the calendar service. "live" → CalendarService (Microsoft Graph);
/// "sink" / absent / unrecognised → SinkCalendarService. Pure parser — no I/O.
/// </summary>
public class CalendarOptions
{
    public const string Live = "live";
    public const string Sink = "sink";

    public string? Mode { get; set; }

    public bool IsLive => string.Equals(Mode?.Trim(), Live, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when <see cref="Mode"/> was set to something that is neither empty nor a
    /// recognised value, and was therefore coerced to sink. Callers should log a warning.
    /// </summary>
    public bool IsUnrecognised =>
        !string.IsNullOrWhiteSpace(Mode) &&
        !IsLive &&
        !string.Equals(Mode.Trim(), Sink, StringComparison.OrdinalIgnoreCase);

    public string EffectiveMode => IsLive ? Live : Sink;
}
