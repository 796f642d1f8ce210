using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking;

/// <summary>
/// Arbitrates reservations of booking slots.
/// </summary>
public interface IBookingSlotArbiter
{
    /// <summary>
    /// Reserve a slot for the caller.
    /// </summary>
    Task<SlotHold> ReserveAsync(BookingId id, DateOnly date, TimeOnly time, MeetingTypeKey meetingType, CancellationToken ct = default);

    /// <summary>
    /// Release the outstanding hold for <paramref name="id"/>.
    /// </summary>
    Task<bool> TryReleaseAsync(BookingId id, string reason, CancellationToken ct = default);

    /// <summary>
    /// Return the active hold for <paramref name="id"/>, or <see langword="null"/> if none.
    /// </summary>
    Task<SlotHold?> TryGetHoldAsync(BookingId id, CancellationToken ct = default);
}
