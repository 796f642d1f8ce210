using System.Collections.Concurrent;
using MicroPlumberd;
using Microsoft.Extensions.Logging;
using EvraNix.Booking.Events;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Processors;

/// <summary>
/// Sends confirmation email for bookings where customer provided email.
/// Listens to MeetingBooked events (emitted for both self-service and staff bookings).
/// Only sends for self-service bookings (those with email set).
/// </summary>
[EventHandler]
public class BookingConfirmationProcessor : IEventHandler, ITypeRegister
{
    private readonly IPlumberInstance _plumber;
    private readonly ICalendarService _calendarService;
    private readonly BookingConfigModel _configModel;
    private readonly ILogger<BookingConfirmationProcessor> _logger;

    // In-memory idempotency tracking — recovered from BookingConfirmationSent events on rebuild.
    private readonly ConcurrentDictionary<BookingId, byte> _confirmedBookings = new();

    /// <summary>
    /// The set starts empty per instance and is filled by the events this handler is given and by
    /// the sent events already on a booking's stream.
    /// </summary>
    public BookingConfirmationProcessor(
        IPlumberInstance plumber,
        ICalendarService calendarService,
        BookingConfigModel configModel,
        ILogger<BookingConfirmationProcessor> logger)
    {
        _plumber = plumber;
        _calendarService = calendarService;
        _configModel = configModel;
        _logger = logger;
    }
        
    private async Task Given(Metadata m, MeetingBooked ev)
    {
        // The stream id of the booking, so the sent event later appended lands on the same stream
        // and marks the same key.
        var bookingId = m.StreamId<BookingId>();

        // A replay hands over the booked event before its own sent event, so the booking's
        // stream is read for one first.
        await foreach (var _ in _plumber.ReadEventsOfType<BookingConfirmationSent>(m.SourceStreamId))
            _confirmedBookings.TryAdd(bookingId, 0);

        // Skip if already confirmed (replay protection)
        if (_confirmedBookings.ContainsKey(bookingId))
        {
            _logger.LogDebug("Skipping duplicate confirmation for {BookingId}", bookingId);
            return;
        }

        // A booking may hold no address, only a Reference. The booking stays put;
        // only the mail is skipped.
        if (string.IsNullOrWhiteSpace(ev.Email))
        {
            _logger.LogInformation(
                "No confirmation email for {BookingId}: the booking holds no address (reference={Reference}). Sending belongs to the system that issued the reference, and none is sent from here",
                bookingId, ev.Reference);
            // Marked as handled so a replay of this booking does not log the skip again.
            _confirmedBookings.TryAdd(bookingId, 0);
            return;
        }

        try
        {
            await _calendarService.SendConfirmationEmailAsync(
                ev.Name ?? ev.Email, // Fall back to email if no name provided
                ev.Email,
                ev.Date,
                ev.Time,
                ev.Duration,
                _configModel.Config.TimeZone,
                ev.Comments);

            _logger.LogInformation(
                "Sent confirmation email to {Email} for booking {BookingId}",
                ev.Email, bookingId);
        }
        catch (Exception ex)
        {
            // Log but don't fail - email is not critical
            _logger.LogError(ex,
                "Failed to send confirmation email to {Email} for booking {BookingId}",
                ev.Email, bookingId);
            // Leaving the booking unmarked means a later delivery of the same event tries the mail
            // again.
            return; // Don't mark as confirmed if email failed
        }

        // Emit sent event
        var sentEvent = new BookingConfirmationSent
        {
            Email = ev.Email,
            SentAt = DateTimeOffset.UtcNow
        };

        // Appended before marking in memory: if the append throws, the booking stays unmarked and
        // a retry can send a second mail.
        await _plumber.AppendEvent(sentEvent, bookingId);

        _confirmedBookings.TryAdd(bookingId, 0);
    }

    private Task Given(Metadata m, BookingConfirmationSent ev)
    {
        var bookingId = m.StreamId<BookingId>();
        // Rebuilds the set from recorded facts, so replayed bookings are skipped once their sent
        // event has been seen first.
        _confirmedBookings.TryAdd(bookingId, 0);
        return Task.CompletedTask;
    }
    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case MeetingBooked e:
                await Given(m, e);
                break;
            case BookingConfirmationSent e:
                await Given(m, e);
                break;
            default:
                // Only the two types listed in Types are expected; anything else is treated as a
                // wiring error rather than ignored.
                throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }

    /// <summary>
    /// Subscribes this handler to exactly the events the switch above handles; adding a case needs
    /// a matching entry here.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types  => [typeof(MeetingBooked), typeof(BookingConfirmationSent)];
}
