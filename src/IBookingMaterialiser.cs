using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking;

/// <summary>
/// Materialises a <see cref="MeetingIntent"/> into a booking.
/// </summary>
public interface IBookingMaterialiser
{
    /// <summary>
    /// Returns a MaterialisationResult describing the outcome for the intent; ct allows the
    /// asynchronous work to be cancelled.
    /// </summary>
    Task<MaterialisationResult> MaterialiseAsync(MeetingIntent intent, CancellationToken ct = default);

    /// <summary>
    /// Cancels a previously-materialised booking.
    /// </summary>
    Task<CancelResult> CancelAsync(BookingId id, string reason, CancellationToken ct = default);
}
