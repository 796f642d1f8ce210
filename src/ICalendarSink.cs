namespace EvraNix.Booking;

/// <summary>Read-only view over recorded calendar and email side effects.</summary>
public interface ICalendarSink
{
    IReadOnlyList<SinkCalendarEvent> Events { get; }
    IReadOnlyList<SinkConfirmationEmail> Emails { get; }
    IReadOnlyList<string> DeletedEventIds { get; }
    SinkCalendarEvent? LastEvent { get; }
    SinkConfirmationEmail? LastEmail { get; }
    /// <summary>
    /// Clear is the only member that changes state in this otherwise read-only view.
    /// </summary>
    void Clear();
}
