/*
 * Keeps one held slot per BookingId, built from reservation, confirmation, release, booking and
 * cancellation events, and reports which holds occupy time at a given moment. AvailableSlotsModel
 * reads HeldSlots to carve those times out of the synced bitmap. Once an id is freed it is
 * remembered in _freed, and any later hold for that id is ignored. A release or cancellation
 * therefore wins even if it is handled before the matching reservation or booking.
 */
using MicroPlumberd;
using static EvraNix.Booking.Domain.BookingCalendarAggregate;
using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;
using System.Collections.Immutable;

namespace EvraNix.Booking.ReadModels;

[EventHandler]
public class BookingCalendarModel : IEventHandler, ITypeRegister
{
    /// <summary>
    /// An immutable map swapped atomically, so HeldSlots can enumerate a consistent snapshot
    /// without taking _gate.
    /// </summary>
    private ImmutableDictionary<BookingId, HeldSlot> _slots = ImmutableDictionary<BookingId, HeldSlot>.Empty;
    /// <summary>
    /// This set is only added to, so a freed BookingId stays blocked for the life of this model.
    /// </summary>
    private ImmutableHashSet<BookingId> _freed = ImmutableHashSet<BookingId>.Empty;
    private readonly Lock _gate = new();

    /// <summary>Holds that still occupy a slot on <paramref name="now"/>: a confirmed booking or a reservation within its lease.</summary>
    public IReadOnlyList<HeldSlot> HeldSlots(DateTimeOffset now) =>
        _slots.Values.Where(s => s.IsHeldAt(now)).ToList();

    /// <summary>
    /// Same holds as HeldSlots, narrowed to one calendar date and reduced to their windows.
    /// </summary>
    public IReadOnlyList<MeetingWindow> HeldWindowsOn(DateOnly date, DateTimeOffset now) =>
        HeldSlots(now).Where(s => s.Date == date).Select(s => s.Window).ToList();

    private Task Given(Metadata m, SlotReserved ev)
    {
        // A reservation starts unconfirmed and carries its lease end.
        Hold(ev.BookingId, new HeldSlot(ev.Date, ev.Time, ev.Duration, ev.MeetingType, ev.LeaseUntil, Confirmed: false));
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, SlotConfirmed ev)
    {
        // Only flips the flag on an existing entry; an unknown or already freed id leaves the map
        // unchanged.
        ImmutableInterlocked.Update(ref _slots, slots =>
            slots.TryGetValue(ev.BookingId, out var slot)
                ? slots.SetItem(ev.BookingId, slot with { Confirmed = true })
                : slots);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, SlotReservationReleased ev)
    {
        Free(ev.BookingId);
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, MeetingBooked ev)
    {
        // MeetingBooked carries no BookingId field, so the id comes from the event's stream.
        var id = m.StreamId<BookingId>();
        // The lease end is DateTimeOffset.MaxValue, so a direct booking never runs out of lease.
        Hold(id, new HeldSlot(ev.Date, ev.Time, ev.Duration, ev.MeetingType, DateTimeOffset.MaxValue, Confirmed: true));
        return Task.CompletedTask;
    }

    private Task Given(Metadata m, MeetingCancelled ev)
    {
        Free(m.StreamId<BookingId>());
        return Task.CompletedTask;
    }

    private void Hold(BookingId id, HeldSlot slot)
    {
        lock (_gate)
        {
            // The check and the insert sit under one lock with Free, so a freed id cannot slip
            // back in between them.
            if (_freed.Contains(id))
                return;
            // SetItem overwrites, so a repeated hold for the same id replaces the earlier slot
            // instead of adding another one.
            ImmutableInterlocked.Update(ref _slots, slots => slots.SetItem(id, slot));
        }
    }

    private void Free(BookingId id)
    {
        // Under the same lock as Hold's check, so a concurrent Hold does not add the id back.
        lock (_gate)
        {
            // The id is recorded as freed before its slot is removed.
            ImmutableInterlocked.Update(ref _freed, freed => freed.Add(id));
            ImmutableInterlocked.Update(ref _slots, slots => slots.Remove(id));
        }
    }

    Task IEventHandler.Handle(Metadata m, object ev) => Given(m, ev);

    public async Task Given(Metadata m, object ev)
    {
        switch (ev)
        {
            case SlotReserved e: await Given(m, e); break;
            case SlotConfirmed e: await Given(m, e); break;
            case SlotReservationReleased e: await Given(m, e); break;
            case MeetingBooked e: await Given(m, e); break;
            case MeetingCancelled e: await Given(m, e); break;
            default: throw new ArgumentException("Unknown event type", ev.GetType().Name);
        }
    }
    static IEnumerable<Type> ITypeRegister.Types =>
        [typeof(SlotReserved), typeof(SlotConfirmed), typeof(SlotReservationReleased), typeof(MeetingBooked), typeof(MeetingCancelled)];
}
