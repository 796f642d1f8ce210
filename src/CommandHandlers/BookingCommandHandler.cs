using System.Net;
using System.Text.RegularExpressions;
using KurrentDB.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MicroPlumberd;
using MicroPlumberd.Services;
using EvraNix.Booking.Events;
using EvraNix.Booking.Commands;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.CommandHandlers;

/// <summary>
/// Handles BookMeeting: reserve (atomic claim) → materialise (calendar entry, idempotent).
/// Also attaches and detaches booking tags and cancels bookings. Holds no queue and no worker:
/// each command runs to completion on the caller's request.
/// </summary>
[CommandHandler]
public partial class BookingCommandHandler : ICommandHandler<BookingId, BookMeeting>,
    ICommandHandler<BookingId, AttachBookingTag>, ICommandHandler<BookingId, DetachBookingTag>,
    ICommandHandler<BookingId, CancelBooking>
{
    private readonly IPlumberInstance _plumber;
    private readonly BookingConfigModel _configModel;
    private readonly BookingOptions _options;
    private readonly ILogger<BookingCommandHandler> _logger;
    private readonly IBookingSlotArbiter _arbiter;
    private readonly IBookingMaterialiser _materialiser;

    public BookingCommandHandler(IPlumberInstance plumber,
        AvailableSlotsModel slotsModel, BookingConfigModel configModel,
        ICalendarService calendarService, IOptions<BookingOptions> options,
        ILogger<BookingCommandHandler> logger, IBookingSlotArbiter arbiter,
        IBookingMaterialiser materialiser)
    {
        _plumber = plumber;
        _configModel = configModel;
        // Options are read once at construction. Later changes to the bound options do not reach
        // this instance.
        _options = options.Value;
        _logger = logger;
        _arbiter = arbiter;
        _materialiser = materialiser;
    }

    /// <summary>
    /// Composition root for the production wiring: constructs the arbiter and materialiser from
    /// the supplied collaborators, so <c>GetRequiredService&lt;BookingCommandHandler&gt;()</c>
    /// resolves without any DI registration of the leaves. Tests that need to swap a collaborator
    /// use the primary constructor directly.
    /// </summary>
    public BookingCommandHandler(IPlumberInstance plumber,
        AvailableSlotsModel slotsModel, BookingConfigModel configModel,
        ICalendarService calendarService, IOptions<BookingOptions> options,
        ILogger<BookingCommandHandler> logger)
        : this(plumber, slotsModel, configModel, calendarService, options, logger,
               new BookingSlotArbiter(plumber, slotsModel, configModel, options,
                  new ForwardingLogger<BookingSlotArbiter>(logger),
                  null),
               new BookingMaterialiser(plumber, calendarService, configModel,
                  new BookingSlotArbiter(plumber, slotsModel, configModel, options,
                     new ForwardingLogger<BookingSlotArbiter>(logger), null),
                  options, new ForwardingLogger<BookingMaterialiser>(logger)))
    {
    }

    /// <summary>
    /// This adapter lets collaborators that require a typed ILogger&lt;T&gt; write through the
    /// handler's own logger. Their entries appear under the handler's category.
    /// </summary>
    private sealed class ForwardingLogger<T> : ILogger<T>
    {
        private readonly ILogger _inner;
        public ForwardingLogger(ILogger inner) => _inner = inner;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);
        public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
            => _inner.Log(logLevel, eventId, state, exception, formatter);
    }

    [ThrowsFaultException<BookingFault>]
    public async Task Handle(BookingId id, BookMeeting cmd)
    {
        // Reference-only bookings skip name and email checks, because their contact details are
        // dropped before the intent is built.
        var referenceOnly = _options.IsReferenceOnly(cmd.Reference);
        _logger.LogInformation("Processing BookMeeting: {BookingId}, {Date} {Time}, type={MeetingType}, ref={Reference}, referenceOnly={ReferenceOnly}",
            id, cmd.Date, cmd.Time, cmd.MeetingType, cmd.Reference, referenceOnly);

        // All validation here, and the tag budget in TagSetOf, runs before ReserveAsync. Bad input
        // therefore fails without claiming a slot.
        if (!referenceOnly)
        {
            if (string.IsNullOrWhiteSpace(cmd.Name))
            {
                _logger.LogWarning("BookMeeting validation failed: name_required ({BookingId})", id);
                throw new BookingFaultException("name_required", "Name is required.", HttpStatusCode.BadRequest);
            }
            if (string.IsNullOrWhiteSpace(cmd.Email) || !IsValidEmail(cmd.Email))
            {
                _logger.LogWarning("BookMeeting validation failed: invalid_email ({BookingId})", id);
                throw new BookingFaultException("invalid_email", "Please enter a valid email address.", HttpStatusCode.BadRequest);
            }
        }
        else if (!string.IsNullOrWhiteSpace(cmd.Name) ||
                 !string.IsNullOrWhiteSpace(cmd.Email) ||
                 !string.IsNullOrWhiteSpace(cmd.Phone))
        {
            // Only the reference kind is logged here, never the discarded name, email or phone.
            _logger.LogWarning("BookMeeting {BookingId} is reference-only ({Kind}) but carried contact details; " +
                     "they are DISCARDED and never recorded — the system that issued the reference holds the booker's address",
                id, cmd.Reference?.Kind);
        }

        // The booking's whole tag set — the source reference plus any extra keys, under one budget.
        var tags = TagSetOf(id, cmd);

        // Phase 1 — reserve the slot (atomic). A failed reservation throws, and nothing after it
        // runs — no calendar entry is made for a slot that was not claimed.
        await _arbiter.ReserveAsync(id, cmd.Date, cmd.Time, cmd.MeetingType);

        // Phase 2 — materialise with the booker's details attached. A reference-only booking
        // carries no personal data at all: the issuer of the reference holds the address, this
        // service holds the reference. All of it travels in the intent.
        var intent = new MeetingIntent(
            id,
            cmd.Date,
            cmd.Time,
            cmd.MeetingType,
            referenceOnly ? null : cmd.Name,
            referenceOnly ? null : cmd.Email,
            referenceOnly ? null : cmd.Phone,
            cmd.Comments,
            cmd.Reference,
            tags,
            cmd.TaggedBy);

        var materialised = await _materialiser.MaterialiseAsync(intent);
        // A repeated BookMeeting for a booking that already exists returns normally, so retries of
        // the same command do not surface as faults.
        if (materialised.WasAlreadyBooked)
        {
            _logger.LogInformation("BookMeeting {BookingId} was already booked (event {CalendarEventId}); answered idempotently",
                id, materialised.CalendarEventId);
        }
    }

    [ThrowsFaultException<BookingFault>]
    public async Task Handle(BookingId id, AttachBookingTag cmd)
    {
        var current = await CurrentTagsAsync(id);
        if (current.Contains(cmd.Tag))
        {
            // Already attached: restating a tag that's there is not a failure.
            _logger.LogInformation("AttachBookingTag {BookingId} {Tag}: already attached — a no-op, not a second fact",
                id, cmd.Tag);
            return;
        }
        // This check comes after the Contains test on purpose. Re-attaching a tag already on a
        // booking that holds 16 stays a no-op rather than a too_many_tags fault.
        if (current.Count >= BookMeeting.MaxTagsPerBooking)
        {
            throw new BookingFaultException("too_many_tags",
                $"A booking carries at most {BookMeeting.MaxTagsPerBooking} keys.", HttpStatusCode.BadRequest);
        }

        await _plumber.AppendEvents(BookingStream(id), StreamState.Any,
            new BookingTagAttached { Tag = cmd.Tag, AttachedBy = cmd.AttachedBy });
        _logger.LogInformation("BookingTagAttached {BookingId} {Tag} by {AttachedBy}", id, cmd.Tag, cmd.AttachedBy);
    }

    [ThrowsFaultException<BookingFault>]
    public async Task Handle(BookingId id, DetachBookingTag cmd)
    {
        // Detaching a tag that is not currently attached, including one that was attached and
        // later detached, appends nothing.
        if (!(await CurrentTagsAsync(id)).Contains(cmd.Tag))
        {
            _logger.LogInformation("DetachBookingTag {BookingId} {Tag}: not attached — a no-op", id, cmd.Tag);
            return;
        }

        await _plumber.AppendEvents(BookingStream(id), StreamState.Any,
            new BookingTagDetached { Tag = cmd.Tag, DetachedBy = cmd.DetachedBy, Reason = cmd.Reason });
        _logger.LogInformation("BookingTagDetached {BookingId} {Tag} by {DetachedBy}: {Reason}",
            id, cmd.Tag, cmd.DetachedBy, cmd.Reason);
    }

    /// <summary>
    /// The tag commands append to this stream, and CurrentTagsAsync reads MeetingBooked from it.
    /// Both sides must use this exact name or the fold misses events.
    /// </summary>
    private static string BookingStream(BookingId id) => $"Booking-{id}";

    /// <summary>The booking's whole tag set — the source reference plus any extra keys — validated
    /// against the per-meeting budget: a seventeenth tag fails the command outright, nothing truncated.</summary>
    private IReadOnlyList<ExternalReference> TagSetOf(BookingId id, BookMeeting cmd)
    {
        var tags = new List<ExternalReference>();
        if (cmd.Reference is { } source) tags.Add(source);
        // The source reference goes in first and repeats are skipped, so a reference that also
        // appears in Tags counts once. A null Tags is treated as empty. For example, a reference
        // plus 16 other distinct tags gives 17 and fails, while a reference plus 16 tags that
        // include it gives 16 and passes.
        foreach (var t in cmd.Tags ?? Array.Empty<ExternalReference>()) if (!tags.Contains(t)) tags.Add(t);
        if (tags.Count > BookMeeting.MaxTagsPerBooking)
        {
            _logger.LogWarning("BookMeeting validation failed: too_many_tags ({BookingId}, {Count})", id, tags.Count);
            throw new BookingFaultException("too_many_tags",
                $"A booking carries at most {BookMeeting.MaxTagsPerBooking} keys.", HttpStatusCode.BadRequest);
        }
        return tags;
    }

    /// <summary>The booking's tags as current truth, folded from its own immutable history — the
    /// booking is the aggregate; replaying it is how an aggregate becomes its current state.</summary>
    private async Task<IReadOnlyList<ExternalReference>> CurrentTagsAsync(BookingId id)
    {
        var stream = BookingStream(id);
        var ops = new List<(long Position, ExternalReference Tag, bool Attached)>();
        await foreach (var (ev, md) in _plumber.ReadEventsOfType<MeetingBooked>(stream))
            if (ev.Reference is { } source) ops.Add((md.SourceStreamPosition, source, true));
        await foreach (var (ev, md) in _plumber.ReadEventsOfType<BookingTagAttached>(stream))
            ops.Add((md.SourceStreamPosition, ev.Tag, true));
        await foreach (var (ev, md) in _plumber.ReadEventsOfType<BookingTagDetached>(stream))
            ops.Add((md.SourceStreamPosition, ev.Tag, false));

        var tags = new List<ExternalReference>();
        // The three reads each return one event type, so their results must be merged back into
        // stream order. Without this sort, a detach could be applied before the attach it follows,
        // and a detached tag would come back.
        foreach (var (_, tag, attached) in ops.OrderBy(o => o.Position))
        {
            // An attach for a tag that is already present adds nothing, and a detach of an absent
            // tag removes nothing. Replaying the history therefore always yields a duplicate-free
            // list.
            if (attached) { if (!tags.Contains(tag)) tags.Add(tag); }
            else tags.Remove(tag);
        }
        return tags;
    }

    [ThrowsFaultException<BookingFault>]
    public async Task Handle(BookingId id, CancelBooking cmd)
    {
        // A null reason is recorded as "cancelled".
        var result = await _materialiser.CancelAsync(id, cmd.Reason ?? "cancelled");
        _logger.LogInformation("CancelBooking {BookingId}: booked={WasBooked}, alreadyCancelled={AlreadyCancelled}, event={CalendarEventId}",
            id, result.WasBooked, result.AlreadyCancelled, result.CalendarEventId);
        // No exception when nothing was booked in the slot — that is the ordinary case, not a fault.
    }

    private static bool IsValidEmail(string email) => EmailRegex().IsMatch(email);

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase)]
    private static partial Regex EmailRegex();
}
