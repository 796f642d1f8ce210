using System.Collections.Immutable;
using MicroPlumberd;

using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Domain;

/// <summary>
/// A user's availability calendar. Its stream identifier is the user id, so one stream exists per
/// user by construction — `AppendAssert.NoStream` on the booking's `SlotReserved` is what stops a
/// second competing booking racing in before the first has been decided.
///
/// Holds and confirmations are *mirrors of booking state*. They live here so that any replica can
/// answer "is this slot free" without replaying the booking domain. They carry no decisions: the
/// booking domain is the client in the sense of EvraNix.ContentDigest.ValidState — it
/// asks, appends, and tolerates being raced.
/// </summary>
[Aggregate][OutputStream("BookingCalendar")]
public class BookingCalendarAggregate
    : AggregateBase<BookingCalendarId, BookingCalendarAggregate.CalendarState>, ITypeRegister
{
    public BookingCalendarAggregate(BookingCalendarId id) : base(id) { }

    // ---- reads -----------------------------------------------------------------------------

    /// <summary>Holds that are still alive at <paramref name="now"/>. Confirmed holds never lapse;
    /// pending ones do, and the calendar must stop blocking the moment a lease runs out rather than
    /// waiting for someone to cancel.</summary>
    public IReadOnlyList<HeldSlot> HeldSlots(DateTimeOffset now) =>
        State.Slots.Values.Where(s => s.IsHeldAt(now)).ToList();

    public bool Holds(BookingId bookingId) => State.Slots.ContainsKey(bookingId);

    public HeldSlot? HoldOf(BookingId bookingId) =>
        State.Slots.TryGetValue(bookingId, out var held) ? held : null;

    // ---- decisions (pure: look at state, append) --------------------------------------------

    /// <summary>
    /// Take a hold on <paramref name="date"/>/<paramref name="time"/>.
    ///
    /// Three outcomes:
    ///  - the same <paramref name="bookingId"/> already holds exactly this window → success, no-op;
    ///  - the same <paramref name="bookingId"/> already holds something else → hard fault, it never
    ///    moves;
    ///  - any <i>other</i> booking's hold (pending or confirmed) overlaps → <see cref="SlotConflictException"/>.
    ///
    /// Adjacency is not overlap: 12:00 + 30 min and 12:30 + 30 min both book. Only true intervals
    /// colliding conflict, which is what <see cref="MeetingWindow.Overlaps"/> says.
    /// </summary>
    public void Reserve(
        BookingId bookingId,
        DateOnly date,
        TimeOnly time,
        TimeSpan duration,
        MeetingTypeKey meetingType,
        TimeSpan gapBefore,
        TimeSpan gapAfter,
        DateTimeOffset now,
        TimeSpan lease)
    {
        // An entry whose pending lease has lapsed is treated as absent, so the same booking may
        // reserve again, even at a different window, and the new SlotReserved overwrites it in the
        // fold.
        if (State.Slots.TryGetValue(bookingId, out var existing) && existing.IsHeldAt(now))
        {
            // LeaseUntil is not compared, so a retry with a later now neither fails nor extends
            // the lease.
            if (existing.Date == date && existing.Time == time && existing.Duration == duration
                && existing.MeetingType == meetingType)
            {
                return; // idempotent: a retry of the same command
            }

            throw new SlotConflictException(
                $"Booking {bookingId} already holds {existing.Window}; a booking does not move.");
        }

        // Only the new window is padded by the gaps; held windows are compared unpadded, so gaps
        // set on an earlier booking do not protect it. E.g. 12:00 for 30 min with a 15 min gap
        // before becomes 11:45 to 12:30.
        var window = MeetingWindow.For(date, time, duration).Pad(gapBefore, gapAfter);

        if (OtherHoldOverlapping(bookingId, window, now) is { } heldSlot)
        {
            throw new SlotConflictException(
                $"{meetingType} at {date:yyyy-MM-dd} {time:HH\\:mm} overlaps " +
                $"{heldSlot.MeetingType} {heldSlot.Window}.");
        }

        // The check above reads only folded state; two replicas deciding from the same version are
        // kept apart by the store's append rules, not by this check.
        AppendPendingChange(new SlotReserved
        {
            BookingId = bookingId,
            Date = date,
            Time = time,
            Duration = duration,
            MeetingType = meetingType,
            LeaseUntil = now + lease,
        });
    }

    /// <summary>Upgrade a hold to a confirmed slot. Called once the external calendar
    /// acknowledges — the slot is then long-lived and stops expiring.</summary>
    public void Confirm(BookingId bookingId, string calendarEventId, DateTimeOffset now)
    {
        if (!State.Slots.TryGetValue(bookingId, out var held))
        {
            throw new InvalidOperationException(
                $"Calendar {Id} holds no reservation for {bookingId}.");
        }

        // A hold whose lease has lapsed can still be confirmed, and it then blocks again, unless
        // another booking has meanwhile taken an overlapping window.
        if (!held.IsHeldAt(now) && OtherHoldOverlapping(bookingId, held.Window, now) is { } other)
        {
            throw new SlotConflictException(
                $"Booking {bookingId}'s lapsed hold {held.Window} overlaps {other.MeetingType} {other.Window}.");
        }

        // Confirming twice appends a second event; the fold sets Confirmed to true again, so state
        // does not change.
        AppendPendingChange(new SlotConfirmed { BookingId = bookingId, CalendarEventId = calendarEventId });
    }

    /// <summary>The first live hold of another booking that overlaps <paramref name="window"/>.
    /// Lapsed pending holds stay in Slots until released but no longer block, and the booking's
    /// own entry is skipped.</summary>
    private HeldSlot? OtherHoldOverlapping(BookingId bookingId, MeetingWindow window, DateTimeOffset now)
    {
        foreach (var (otherId, heldSlot) in State.Slots)
        {
            if (otherId == bookingId || !heldSlot.IsHeldAt(now)) continue;
            if (heldSlot.Window.Overlaps(window)) return heldSlot;
        }
        return null;
    }

    /// <summary>Free a hold. Idempotent — releasing nothing, or twice, appends nothing. Releasing
    /// a reservation that was never made is a no-op rather than an error, because expiry and
    /// cancellation race and either may run second.</summary>
    public void Release(BookingId bookingId, string reason)
    {
        // Lapsed holds are still present, so releasing one does append an event.
        if (!State.Slots.ContainsKey(bookingId)) return;

        AppendPendingChange(new SlotReservationReleased { BookingId = bookingId, Reason = reason });
    }

    // ---- fold ------------------------------------------------------------------------------

    [AcceptedType(typeof(SlotReserved))]
    [AcceptedType(typeof(SlotConfirmed))]
    [AcceptedType(typeof(SlotReservationReleased))]
    protected override CalendarState Given(CalendarState state, object ev) => ev switch
    {
        SlotReserved e => Given(state, e),
        SlotConfirmed e => Given(state, e),
        SlotReservationReleased e => Given(state, e),
        _ => state,
    };

    /// <summary>
    /// SetItem replaces any earlier entry for the booking, which is how a re-reserve after lapse
    /// takes effect.
    /// </summary>
    private static CalendarState Given(CalendarState state, SlotReserved ev) => state with
    {
        Slots = state.Slots.SetItem(ev.BookingId,
            new HeldSlot(ev.Date, ev.Time, ev.Duration, ev.MeetingType, ev.LeaseUntil, Confirmed: false)),
    };

    private static CalendarState Given(CalendarState state, SlotConfirmed ev)
    {
        // A confirm with no matching hold leaves state unchanged rather than failing the replay.
        if (!state.Slots.TryGetValue(ev.BookingId, out var held)) return state;

        return state with { Slots = state.Slots.SetItem(ev.BookingId, held with { Confirmed = true }) };
    }

    private static CalendarState Given(CalendarState state, SlotReservationReleased ev) =>
        state with { Slots = state.Slots.Remove(ev.BookingId) };

    /// <summary>
    /// The id must be a BookingCalendarId; any other type throws InvalidCastException here.
    /// </summary>
    public static BookingCalendarAggregate Empty(object id) => new((BookingCalendarId)id);

    static IEnumerable<Type> ITypeRegister.Types =>
    [
        typeof(SlotReserved),
        typeof(SlotConfirmed),
        typeof(SlotReservationReleased),
    ];

    /// <summary>One hold on the calendar. Keyed by booking id: a booking holds at most one
    /// window.</summary>
    public sealed record HeldSlot(
        DateOnly Date,
        TimeOnly Time,
        TimeSpan Duration,
        MeetingTypeKey MeetingType,
        DateTimeOffset LeaseUntil,
        bool Confirmed)
    {
        /// <summary>
        /// Unpadded: gaps are not stored on the slot, so they are lost once the hold is folded.
        /// </summary>
        public MeetingWindow Window => MeetingWindow.For(Date, Time, Duration);

        /// <summary>A pending hold lapses when its lease does; a confirmed one does not.</summary>
        public bool IsHeldAt(DateTimeOffset now) => Confirmed || LeaseUntil > now;
    }

    /// <summary>
    /// Immutable because AggregateBase takes a snapshot of state for `SaveChanges` — mutation
    /// in place would leave that snapshot pointing at the same dictionary and the diff would
    /// find nothing, so nothing would reach the store.
    /// </summary>
    public record CalendarState
    {
        /// <summary>
        /// The key is BookingId, so one booking maps to at most one hold per calendar.
        /// </summary>
        public ImmutableDictionary<BookingId, HeldSlot> Slots { get; init; } =
            ImmutableDictionary<BookingId, HeldSlot>.Empty;
    }
}
