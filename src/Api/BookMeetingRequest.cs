/*
 * Immutable input for booking a meeting, with every field held as an unparsed string.
 */
namespace EvraNix.Booking.Api;

public record BookMeetingRequest
{
    public string Name { get; init; }
    public string Email { get; init; }
    public string? Phone { get; init; }
    public string Comments { get; init; }
    /// <summary>
    /// Timing may be supplied here or through the separate Date and Time fields below.
    /// </summary>
    public string? DateTime { get; init; }
    public string? Date { get; init; }
    public string? Time { get; init; }
    public string? MeetingType { get; init; }
    public string? Reference { get; init; }
}
