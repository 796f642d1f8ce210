using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking;

public class BookingOptions
{
    public const string SectionName = "Booking";
    public Guid StreamId => BookingConstants.StreamIdFromMailbox(Mailbox);
    public string TenantId { get; set; }
    public string ClientId { get; set; }
    public string ClientSecret { get; set; }
    public string Mailbox { get; set; } = "";
    /// <summary>
    /// Scheduled meetings are resources for external consumption, but not for booking. When they are external resources for booking(your availability) it will conflict.
    /// </summary>
    public IList<string> ReferenceOnlyKinds { get; set; } = new List<string>();
    
    public bool IsReferenceOnly(ExternalReference? reference)
    {
        if (reference is not { } r) return false;
        return ReferenceOnlyKinds.Any(k => string.Equals(k, r.Kind, StringComparison.OrdinalIgnoreCase));
    }
    public CalendarOptions Calendar { get; set; } = new();
    public TimeSpan SyncInterval { get; set; } = TimeSpan.FromMinutes(5);
    public TimeOnly WorkingHoursStart { get; set; } = new(9, 0);
    public TimeOnly WorkingHoursEnd { get; set; } = new(17, 0);
    public TimeSpan ReservationLease { get; set; } = TimeSpan.FromMinutes(5);

    public string? AdminApiKey { get; set; }

    /// <summary>Base address of Microsoft Graph, which the live calendar calls.</summary>
    public string GraphBaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";
    /// <summary>Base address of the Microsoft sign-in that issues the live calendar's token.</summary>
    public string LoginBaseUrl { get; set; } = "https://login.microsoftonline.com";
}
