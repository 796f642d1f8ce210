/*
 * Declares the calendar contract: creating and deleting events, reading busy start and end
 * intervals between two instants for a given time zone, and sending a confirmation email.
 */
namespace EvraNix.Booking;

public interface ICalendarService
{
    /// <summary>
    /// This default interface method means implementers only need to write the overload below; it
    /// forwards every argument and passes a null transaction id.
    /// </summary>
    Task<string> CreateEventAsync(string attendeeName, string attendeeEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments)
        => CreateEventAsync(attendeeName, attendeeEmail, date, time, duration, timeZone, comments, null);

    Task<string> CreateEventAsync(string attendeeName, string attendeeEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments, string? transactionId);
    Task DeleteEventAsync(string calendarEventId);

    Task<IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)>> GetScheduleAsync(DateTimeOffset from, DateTimeOffset to, string timeZone);

    Task SendConfirmationEmailAsync(string recipientName, string recipientEmail, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments);
}
