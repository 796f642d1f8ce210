/*
 * Keeps an in-memory index of bookings built from booking events, with lookups by booking id, by
 * one tag or by tag kind. Each handler takes the booking id from the event metadata's stream id.
 * It then swaps immutable collections through ImmutableInterlocked.Update, so a reader sees either
 * the old or the new collection. Tags are kept in two mirrored maps, one per booking and one per
 * tag, and each record also holds a copy of its tag list, which RefreshTags rewrites after a
 * change.
 */
using System.Collections.Immutable;
using MicroPlumberd;
using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.ReadModels;

/// <summary>
/// Read model that indexes bookings by id and by their attached tags.
/// </summary>
[EventHandler]
public partial class BookingLookupModel : IEventHandler, ITypeRegister
{
    private ImmutableDictionary<BookingId, BookingRecord> _bookings = ImmutableDictionary<BookingId, BookingRecord>.Empty;
    /// <summary>
    /// Ids seen in MeetingCancelled, kept apart from the records so that a cancel handled before
    /// its MeetingBooked still yields a record with Cancelled set.
    /// </summary>
    private ImmutableHashSet<BookingId> _cancelled = ImmutableHashSet<BookingId>.Empty;
    private ImmutableDictionary<BookingId, ImmutableList<ExternalReference>> _tagsByBooking = ImmutableDictionary<BookingId, ImmutableList<ExternalReference>>.Empty;
    /// <summary>
    /// Reverse index from tag to booking ids; a tag's entry is removed when its last booking is
    /// detached, so no key maps to an empty set.
    /// </summary>
    private ImmutableDictionary<ExternalReference, ImmutableHashSet<BookingId>> _byTag = ImmutableDictionary<ExternalReference, ImmutableHashSet<BookingId>>.Empty;

    public IReadOnlyList<BookingRecord> All => _bookings.Values.ToList();

    public BookingRecord? ById(BookingId id) => _bookings.TryGetValue(id, out var b) ? b : null;

    public IReadOnlyList<BookingRecord> ByTag(ExternalReference tag, bool includeCancelled = false)
    {
        // An unknown tag gives an empty list rather than null.
        if (!_byTag.TryGetValue(tag, out var ids))
            return new List<BookingRecord>();

        // Ids whose record has not arrived yet, such as a tag attached before MeetingBooked, are
        // dropped; results are ordered by date, then time.
        return ids
            .Select(id => _bookings.TryGetValue(id, out var b) ? b : null)
            .Where(b => b is not null && (includeCancelled || !b.Cancelled))
            .Select(b => b!)
            .OrderBy(b => b.Date)
            .ThenBy(b => b.Time)
            .ToList();
    }

    public IReadOnlyList<BookingRecord> ByTagKind(string kind, bool includeCancelled = false)
    {
        // The kind is lowercased before it is compared with each tag's Kind.
        var normalised = kind.ToLowerInvariant();
        return _byTag
            .Where(kv => kv.Key.Kind == normalised)
            .SelectMany(kv => kv.Value)
            .Distinct()
            .Select(id => _bookings.TryGetValue(id, out var b) ? b : null)
            .Where(b => b is not null && (includeCancelled || !b.Cancelled))
            .Select(b => b!)
            .OrderBy(b => b.Date)
            .ThenBy(b => b.Time)
            .ToList();
    }

    public IReadOnlyList<ExternalReference> TagsOf(BookingId id) =>
        _tagsByBooking.TryGetValue(id, out var tags) ? tags : [];

    [Obsolete("A booking carries a SET of keys. Use ByTag(tag) — same answer, indexed.")]
    public IReadOnlyList<BookingRecord> ByReference(ExternalReference reference, bool includeCancelled = false) =>
        ByTag(reference, includeCancelled);

    [Obsolete("Use ByTagKind(kind).")]
    public IReadOnlyList<BookingRecord> ByReferenceKind(string kind, bool includeCancelled = false) =>
        ByTagKind(kind, includeCancelled);

    /// <summary>
    /// ByTag excludes cancelled bookings by default, so a reference held only by cancelled bookings
    /// counts as unclaimed.
    /// </summary>
    public bool AnyBookingClaims(ExternalReference reference) => ByTag(reference).Count > 0;

    private Task Given(Metadata m, MeetingBooked ev)
    {
        var id = m.StreamId<BookingId>();
        // The booking's own Reference is indexed as a tag, so ByTag finds it.
        if (ev.Reference is { } reference)
            Attach(id, reference);

        // TagsOf runs after Attach, so the record gets tags attached earlier plus the reference.
        var record = new BookingRecord(id, ev.Reference, ev.Name, ev.Email, ev.Date, ev.Time, ev.Duration,
            ev.MeetingType, ev.CalendarEventId, _cancelled.Contains(id), TagsOf(id));
        ImmutableInterlocked.Update(ref _bookings, bookings => bookings.SetItem(id, record));
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, BookingTagAttached ev)
    {
        var id = m.StreamId<BookingId>();
        Attach(id, ev.Tag);
        // If the record does not exist yet this does nothing; MeetingBooked later reads the tags
        // through TagsOf.
        RefreshTags(id);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, BookingTagDetached ev)
    {
        var id = m.StreamId<BookingId>();
        ImmutableInterlocked.Update(ref _tagsByBooking, tags =>
            tags.TryGetValue(id, out var list) ? tags.SetItem(id, list.Remove(ev.Tag)) : tags);
        ImmutableInterlocked.Update(ref _byTag, index =>
        {
            if (!index.TryGetValue(ev.Tag, out var set))
                return index;
            var remaining = set.Remove(id);
            return remaining is { Count: > 0 } ? index.SetItem(ev.Tag, remaining) : index.Remove(ev.Tag);
        });
        RefreshTags(id);
        return Task.CompletedTask;
    }

    private void Attach(BookingId id, ExternalReference tag)
    {
        ImmutableInterlocked.Update(ref _tagsByBooking, tags =>
        {
            var list = tags.TryGetValue(id, out var existing) ? existing : ImmutableList<ExternalReference>.Empty;
            // Re-attaching a tag leaves the list unchanged, so Remove in the detach handler clears
            // it in one call.
            return list.Contains(tag) ? tags : tags.SetItem(id, list.Add(tag));
        });
        ImmutableInterlocked.Update(ref _byTag, index =>
            index.SetItem(tag, (index.TryGetValue(tag, out var set) ? set : ImmutableHashSet<BookingId>.Empty).Add(id)));
    }

    private void RefreshTags(BookingId id)
    {
        ImmutableInterlocked.Update(ref _bookings, bookings =>
            bookings.TryGetValue(id, out var b) ? bookings.SetItem(id, b with { Tags = TagsOf(id) }) : bookings);
    }

    private Task Given(Metadata m, MeetingCancelled ev)
    {
        var id = m.StreamId<BookingId>();
        ImmutableInterlocked.Update(ref _cancelled, cancelled => cancelled.Add(id));
        ImmutableInterlocked.Update(ref _bookings, bookings =>
            bookings.TryGetValue(id, out var b) ? bookings.SetItem(id, b with { Cancelled = true }) : bookings);
        return Task.CompletedTask;
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case MeetingBooked e: await Given(m, e); break;
            case BookingTagAttached e: await Given(m, e); break;
            case BookingTagDetached e: await Given(m, e); break;
            case MeetingCancelled e: await Given(m, e); break;
            // Any other event type throws, with the type name passed as the parameter name.
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }
    /// <summary>
    /// Names the same four event types that the switch in Given handles.
    /// </summary>
    static IEnumerable<Type> ITypeRegister.Types =>
        [typeof(MeetingBooked), typeof(BookingTagAttached), typeof(BookingTagDetached), typeof(MeetingCancelled)];
}
