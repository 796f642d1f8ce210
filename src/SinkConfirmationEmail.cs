namespace EvraNix.Booking;

/// <summary>A confirmation email which was recorded rather than sent.</summary>
public sealed record SinkConfirmationEmail(
    string RecipientName,
    string RecipientEmail,
    DateOnly Date,
    TimeOnly Time,
    TimeSpan Duration,
    string TimeZone,
    string? Comments,
    DateTimeOffset RecordedAt);
