using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.ReadModels;

/// <summary>
/// One booking as the UI sees it. Carries the booking's <see cref="BookingId"/>,
/// the optional external reference from the caller, guest data, duration, meeting kind,
/// and the calendar-event pointer. Cancelled bookings stay in the model (marked
/// <see cref="Cancelled"/>); generic optional tags round out what the UI might need.
/// </summary>
public sealed record BookingRecord(
    BookingId Id,
    ExternalReference? Reference,
    string Name,
    string Email,
    DateOnly Date,
    TimeOnly Time,
    TimeSpan Duration,
    MeetingTypeKey MeetingType,
    string? CalendarEventId,
    bool Cancelled,
    IReadOnlyList<ExternalReference>? Tags = null)
{
    /// <summary>The booked span — start time through <see cref="Duration"/>.</summary>
    public MeetingWindow Window =>
        MeetingWindow.For(Date, Time, Duration);

    /// <summary>All external references this booking carries — the single
    /// <see cref="Reference"/> folded into a one-element collection when <see cref="Tags"/>
    /// is unset, the authoritative (and there: only) collection when it is set.</summary>
    public IReadOnlyList<ExternalReference> TagSet =>
        Tags ?? (Reference.HasValue ? new[] { Reference.Value } : Array.Empty<ExternalReference>());

    /// <summary>True when this booking carries <paramref name="tag"/> among its external
    /// references — point lookup, the way a caller addresses "the booking I made for X".
    /// Carrying a tag is membership, not exclusive ownership: a booking carrying both X
    /// and Y is found by either.</summary>
    public bool Carries(ExternalReference tag) =>
        TagSet.Contains(tag);
}
