using MicroPlumberd;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Commands;

/// <summary>
/// Declares that handling this command may fail with a BookingFault, so callers should expect that
/// fault as well as success.
/// </summary>
[ThrowsFaultException<BookingFault>]
public record BookMeeting
{
    /// <summary>
    /// Maximum number of tags a booking can carry.
    /// </summary>
    public const int MaxTagsPerBooking = 16;
    /// <summary>
    /// A fresh Guid is drawn for each instance unless the caller sets one, so two commands built
    /// from the same input get different ids.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string? Name { get; init; }
    public string? Email { get; init; }
    public string? Phone { get; init; }
    public string? Comments { get; init; }
    public required DateOnly Date { get; init; }
    public required TimeOnly Time { get; init; }
    /// <summary>
    /// Falls back to Standard when the caller omits a meeting type.
    /// </summary>
    public MeetingTypeKey MeetingType { get; init; } = MeetingTypeKey.Standard;
    /// <summary>
    /// Optional external system handle.
    /// </summary>
    public ExternalReference? Reference { get; init; }
    /// <summary>
    /// Free-form registry handles.
    /// </summary>
    public IReadOnlyList<ExternalReference>? Tags { get; init; }
    /// <summary>
    /// Name of whoever tagged this booking.
    /// </summary>
    public string? TaggedBy { get; init; }
}
