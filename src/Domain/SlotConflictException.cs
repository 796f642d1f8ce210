namespace EvraNix.Booking.Domain;

/// <summary>
/// Thrown when a requested slot overlaps an already-confirmed slot.
/// </summary>
public sealed class SlotConflictException : InvalidOperationException
{
    /// <summary>
    /// Being an InvalidOperationException, this is also caught by handlers written for that base
    /// type.
    /// </summary>
    public SlotConflictException(string message) : base(message) { }
}
