namespace EvraNix.Booking.ValueTypes;

/// <summary>One configured kind of meeting and how long it lasts.</summary>
public record MeetingTypeSpec(MeetingTypeKey Key, TimeSpan Duration);
