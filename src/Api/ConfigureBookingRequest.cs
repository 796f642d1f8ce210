/*
 * Input records for booking settings; every setting is nullable, so a request may carry any
 * subset, and meeting types are given as key and duration pairs.
 */
namespace EvraNix.Booking.Api;

public record ConfigureBookingRequest
{
    public int? MeetingDurationMinutes { get; init; }
    public int? GapBeforeMinutes { get; init; }
    public int? GapAfterMinutes { get; init; }
    public int? MinAdvanceHours { get; init; }
    public int? MaxDaysAhead { get; init; }
    public string? TimeZone { get; init; }
    public IReadOnlyList<MeetingTypeRequest>? MeetingTypes { get; init; }
}

public record MeetingTypeRequest
{
    public string Key { get; init; }
    public int DurationMinutes { get; init; }
}
