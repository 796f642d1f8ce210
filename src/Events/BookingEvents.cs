using MicroPlumberd;
using EvraNix.Booking.ValueTypes;
using System.Collections.Generic;

namespace EvraNix.Booking.Events;

// Booking configuration and lifecycle events

// ============= Configuration Events =============

[OutputStream("BookingConfig")]
public record BookingConfigured
{
    /// <summary>
    /// Together with the gaps, the length of time each slot blocks on the calendar.
    /// </summary>
    public required TimeSpan MeetingDuration { get; init; }
    public required TimeSpan GapBefore { get; init; }
    public required TimeSpan GapAfter { get; init; }
    public required TimeSpan MinAdvanceTime { get; init; }
    /// <summary>
    /// Counted in whole days, unlike the other limits, which are durations.
    /// </summary>
    public required int MaxDaysAhead { get; init; }
    public required string TimeZone { get; init; }
    /// <summary>
    /// Null when no meeting types have been configured.
    /// </summary>
    public IReadOnlyList<MeetingTypeSpec>? MeetingTypes { get; init; }
}

// ============= Availability Events =============

[OutputStream("BookingAvailability")]
public record AvailabilitySynced
{
    public required AvailabilityBitmap Availability { get; init; }
}

/// <summary>
/// A separate stream from the availability itself, so frequent checks do not mix with the bitmap
/// snapshots.
/// </summary>
[OutputStream("BookingAvailabilitySync")]
public record AvailabilitySyncChecked
{
    public required DateTimeOffset At { get; init; }
    /// <summary>
    /// False records a check that found nothing new; no bitmap is written with it.
    /// </summary>
    public required bool Changed { get; init; }
}

// ============= Booking Events =============

[OutputStream("Booking")]
public record BookingConfirmationSent
{
    /// <summary>
    /// The address the mail went to, kept as it was at sending time.
    /// </summary>
    public required string Email { get; init; }
    /// <summary>
    /// Taken in UTC when the event is appended, after the mail call has returned.
    /// </summary>
    public required DateTimeOffset SentAt { get; init; }
}

// An integrator pinned their own reference onto a booking, or pulled it off again.
// Separate events rather than one toggle: who attached and why a tag was detached are facts on their own.

[OutputStream("Booking")]
public record BookingTagAttached
{
    public required ExternalReference Tag { get; init; }
    public required string AttachedBy { get; init; }
}

[OutputStream("Booking")]
public record BookingTagDetached
{
    public required ExternalReference Tag { get; init; }
    public required string DetachedBy { get; init; }
    /// <summary>
    /// Required, so every detach records why, unlike the attach event.
    /// </summary>
    public required string Reason { get; init; }
}
