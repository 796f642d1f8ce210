using KurrentDB.Client;
using MicroPlumberd;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MicroPlumberd.Services;
using EvraNix.Booking.CommandHandlers;
using EvraNix.Booking.Processors;
using EvraNix.Booking.ReadModels;

namespace EvraNix.Booking;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddBooking(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var section = configuration.GetSection(BookingOptions.SectionName);
        services.Configure<BookingOptions>(section);
        // The section is read twice. Configure keeps IOptions<BookingOptions> bound for runtime
        // consumers. Get takes a copy now, so the sink choice and the credential check happen at
        // registration. A missing section throws at start-up.
        var schedulingOptions = section.Get<BookingOptions>()
            ?? throw new InvalidOperationException(
                $"Configuration section '{BookingOptions.SectionName}' is required. " +
                $"Add {BookingOptions.SectionName}:TenantId, {BookingOptions.SectionName}:ClientId, " +
                $"{BookingOptions.SectionName}:ClientSecret to appsettings.json.");

        // Calendar sink precedence:
        //   Booking:Calendar:Mode = "live" -> the real O365 calendar is written, which requires
        //                           the four Graph credentials (otherwise start-up fails fast).
        //   anything else          -> the recording sink is used and NO calendar event or
        //                           confirmation email is created
        // A calendar service already registered by a consuming app is kept as it is.
        // The sink is resolved as one instance for both ICalendarService and ICalendarSink.
        if (!services.Any(d => d.ServiceType == typeof(ICalendarService)))
        {
            if (schedulingOptions.Calendar.IsLive)
            {
                // Checked before anything is registered, so a live mode with incomplete
                // credentials fails at start-up rather than on the first booking.
                RequireGraphCredentials(schedulingOptions);
                services.AddHttpClient<ICalendarService, CalendarService>();
            }
            else
            {
                // One singleton sits behind both interfaces. Events written through
                // ICalendarService are then the same ones read through ICalendarSink. Separate
                // AddSingleton<TService, TImpl> registrations would give each interface its own
                // instance and its own history.
                services.AddSingleton<SinkCalendarService>();
                services.AddSingleton<ICalendarService>(sp => sp.GetRequiredService<SinkCalendarService>());
                services.AddSingleton<ICalendarSink>(sp => sp.GetRequiredService<SinkCalendarService>());
            }
        }

        services.AddBookingReadModels();
        services.AddBookingSlotArbiter();
        services.AddBookingMaterialiser();

        services.AddSingletonCommandHandler<BookingConfigCommandHandler>();
        services.AddSingletonCommandHandler<BookingCommandHandler>();

        // Starts at the end of the stream, so only events appended after start-up are processed.
        // Earlier bookings are not confirmed again on restart.
        services.AddSingletonEventHandler<BookingConfirmationProcessor>(FromRelativeStreamPosition.End);
        services.AddHostedService<AvailabilitySyncProcessor>();

        return services;
    }

    public static IServiceCollection AddBookingReadModels(this IServiceCollection services)
    {
        // End - 1 starts at the last existing event, so this model picks up the latest stored
        // state at start-up without replaying the whole stream.
        services.AddSingletonEventHandler<BookingConfigModel>(FromRelativeStreamPosition.End - 1);
        // No start position is given here, unlike the config and sync-status models.
        services.AddSingletonEventHandler<AvailableSlotsModel>();
        services.AddSingletonEventHandler<AvailabilitySyncStatusModel>(FromRelativeStreamPosition.End - 1);
        services.AddSingletonEventHandler<BookingCalendarModel>();
        services.AddSingletonEventHandler<BookingLookupModel>();
        return services;
    }

    private static void RequireGraphCredentials(BookingOptions options)
    {
        // All missing keys are collected first, so a single exception names every one of them.
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(options.TenantId))
            missing.Add($"{BookingOptions.SectionName}:TenantId");
        if (string.IsNullOrWhiteSpace(options.ClientId))
            missing.Add($"{BookingOptions.SectionName}:ClientId");
        if (string.IsNullOrWhiteSpace(options.ClientSecret))
            missing.Add($"{BookingOptions.SectionName}:ClientSecret");
        if (string.IsNullOrWhiteSpace(options.Mailbox))
            missing.Add($"{BookingOptions.SectionName}:Mailbox");

        if (missing.Count > 0)
            throw new InvalidOperationException(
                $"{BookingOptions.SectionName}:Calendar:{nameof(CalendarOptions.Mode)} is " +
                $"'{CalendarOptions.Live}', which writes to the real Microsoft 365 calendar, but " +
                $"{string.Join(", ", missing)} {(missing.Count == 1 ? "is" : "are")} missing. Supply the " +
                $"credentials, or leave {BookingOptions.SectionName}:Calendar:" +
                $"{nameof(CalendarOptions.Mode)} unset so this deployment uses the recording sink.");
    }

    /// <summary>
    /// Registers the <see cref="BookingSlotArbiter"/> and the <see cref="TimeProvider"/> it uses.
    ///
    /// Deliberately <c>TryAdd</c>: a registration made earlier by a consuming application is kept.
    /// </summary>
    public static IServiceCollection AddBookingSlotArbiter(this IServiceCollection services)
    {
        // Injectable and replaceable: a consuming app may register its own TimeProvider
        // (e.g. a FakeTimeProvider for tests) before this runs.
        services.TryAddSingleton(TimeProvider.System);
        services.TryAddSingleton<IBookingSlotArbiter, BookingSlotArbiter>();
        return services;
    }

    /// <summary>
    /// Registers the <see cref="BookingMaterialiser"/> together with the slot arbiter it needs.
    ///
    /// Deliberately <c>TryAdd</c>: a consumer that registered its own implementation keeps it.
    /// </summary>
    public static IServiceCollection AddBookingMaterialiser(this IServiceCollection services)
    {
        // Registering the arbiter here lets AddBookingMaterialiser be used on its own. Because it
        // uses TryAdd, the second call made from AddBooking changes nothing.
        services.AddBookingSlotArbiter();
        services.TryAddSingleton<IBookingMaterialiser, BookingMaterialiser>();
        return services;
    }
}
