/*
 * Checks a ConfigureBooking command and, if every check passes, appends a BookingConfigured event
 * that carries its settings to the stream named in BookingOptions. Handle runs the scalar checks
 * first and then ValidateMeetingTypes. The first failed check throws a BookingFaultException with
 * a code and a BadRequest status, so a rejected command appends nothing. The Guid-keyed Execute
 * runs Handle and returns null. The static register method adds the handler to dependency
 * injection behind CommandHandlerAttributeValidator, and the static type lists describe what it
 * accepts and throws.
 */
using MicroPlumberd;
using MicroPlumberd.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using EvraNix.Booking.Commands;
using EvraNix.Booking.Events;
using EvraNix.Booking.ValueTypes;
using System.Net;

namespace EvraNix.Booking.CommandHandlers;

[CommandHandler]
public class BookingConfigCommandHandler : IServiceTypeRegister,
    ICommandHandler<Guid, ConfigureBooking>,
    ICommandHandler<ConfigureBooking>
{
    private IPlumberInstance _plumber;
    private IOptions<BookingOptions> _options;

    public BookingConfigCommandHandler(IPlumberInstance plumber, IOptions<BookingOptions> options)
    {
        this._plumber = plumber;
        this._options = options;
    }

    [ThrowsFaultException<BookingFault>]
    public async Task Handle(Guid id, ConfigureBooking cmd)
    {
        // TotalMinutes is a double, so fractional minutes fail the modulo test. For example, 45
        // gives 45 % 15 = 0 and passes, 50 gives 5 and fails, and 0 fails the positivity test.
        if (cmd.MeetingDuration.TotalMinutes <= 0 || cmd.MeetingDuration.TotalMinutes % 15 != 0)
        {
            throw new BookingFaultException("invalid_duration", "Meeting duration must be a positive multiple of 15 minutes.", HttpStatusCode.BadRequest);
        }

        // Unlike the duration, a gap of zero is allowed; 0 % 15 is 0.
        if (cmd.GapBefore.TotalMinutes < 0 || cmd.GapBefore.TotalMinutes % 15 != 0)
        {
            throw new BookingFaultException("invalid_gap", "Gap before meeting must be a non-negative multiple of 15 minutes.", HttpStatusCode.BadRequest);
        }

        if (cmd.GapAfter.TotalMinutes < 0 || cmd.GapAfter.TotalMinutes % 15 != 0)
        {
            throw new BookingFaultException("invalid_gap", "Gap after meeting must be a non-negative multiple of 15 minutes.", HttpStatusCode.BadRequest);
        }

        // Exactly one hour passes, because only strictly shorter values are rejected.
        if (cmd.MinAdvanceTime < TimeSpan.FromHours(1))
        {
            throw new BookingFaultException("invalid_advance_time", "Minimum advance time must be at least 1 hour.", HttpStatusCode.BadRequest);
        }

        // Both bounds are inclusive, so 1 and 30 are accepted.
        if (cmd.MaxDaysAhead < 1 || cmd.MaxDaysAhead > 30)
        {
            throw new BookingFaultException("invalid_max_days", "MaxDaysAhead must be between 1 and 30.", HttpStatusCode.BadRequest);
        }

        try
        {
            // The returned zone is discarded; the lookup only tests whether the id resolves on the
            // host. Only TimeZoneNotFoundException becomes a fault, and any other exception from
            // the lookup propagates unchanged.
            TimeZoneInfo.FindSystemTimeZoneById(cmd.TimeZone);
        }
        catch (TimeZoneNotFoundException)
        {
            throw new BookingFaultException("invalid_timezone", $"TimeZone '{cmd.TimeZone}' is not a valid IANA timezone.", HttpStatusCode.BadRequest);
        }

        // This runs after the scalar checks, so MeetingDuration is already known to be valid when
        // the standard type is compared against it.
        ValidateMeetingTypes(cmd);

        var evt = new BookingConfigured
        {
            MeetingDuration = cmd.MeetingDuration,
            GapBefore = cmd.GapBefore,
            GapAfter = cmd.GapAfter,
            MinAdvanceTime = cmd.MinAdvanceTime,
            MaxDaysAhead = cmd.MaxDaysAhead,
            TimeZone = cmd.TimeZone,
            MeetingTypes = cmd.MeetingTypes,
        };

        // The target stream comes from options, not from the id argument.
        await _plumber.AppendEvent(evt, _options.Value.StreamId);
    }

    private static void ValidateMeetingTypes(ConfigureBooking cmd)
    {
        // A null list skips every meeting-type check, and the event then carries null
        // MeetingTypes.
        if (cmd.MeetingTypes is null)
        {
            return;
        }

        if (cmd.MeetingTypes.Count == 0)
        {
            throw new BookingFaultException("invalid_meeting_types",
                "At least one meeting type is required. Omit the field entirely to keep just the standard meeting.",
                HttpStatusCode.BadRequest);
        }

        foreach (var type in cmd.MeetingTypes)
        {
            // Types are checked in list order, so the first invalid one is the one reported,
            // before any duplicate check runs.
            if (type.Duration.TotalMinutes <= 0 || type.Duration.TotalMinutes % 15 != 0)
            {
                throw new BookingFaultException("invalid_duration",
                    $"Meeting type '{type.Key}': duration must be a positive multiple of 15 minutes.",
                    HttpStatusCode.BadRequest);
            }
        }

        // Groups keep the order in which each key first appears. For example, [standard, intro,
        // standard] reports 'standard'.
        var duplicate = cmd.MeetingTypes.GroupBy(t => t.Key).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
        {
            throw new BookingFaultException("invalid_meeting_types",
                $"Meeting type '{duplicate.Key}' is listed more than once.",
                HttpStatusCode.BadRequest);
        }

        // The public booking form books the standard meeting, so that type is mandatory and
        // must describe the same meeting as MeetingDuration.
        var standard = cmd.MeetingTypes.FirstOrDefault(t => t.Key == MeetingTypeKey.Standard);
        if (standard is null)
        {
            throw new BookingFaultException("invalid_meeting_types",
                $"The '{MeetingTypeKey.Standard}' meeting type is required — the public booking form books it.",
                HttpStatusCode.BadRequest);
        }

        // TimeSpan equality is exact. For example, a 30-minute standard type with a 45-minute
        // MeetingDuration is rejected.
        if (standard.Duration != cmd.MeetingDuration)
        {
            throw new BookingFaultException("invalid_meeting_types",
                $"The '{MeetingTypeKey.Standard}' meeting type lasts {standard.Duration} but MeetingDuration is {cmd.MeetingDuration}. They describe the same meeting and must agree.",
                HttpStatusCode.BadRequest);
        }
    }

    /// <summary>
    /// This is an explicit interface implementation, so the command result is always null.
    /// </summary>
    async Task<object?> ICommandHandler<Guid, ConfigureBooking>.Execute(Guid id, ConfigureBooking cmd)
    {
        await Handle(id, cmd);
        return null;
    }

    /// <summary>
    /// A command of any other type returns null without throwing.
    /// </summary>
    public async Task<object?> Execute(string id, object command)
    {
        return command switch
        {
            ConfigureBooking c => await ((ICommandHandler<ConfigureBooking>)this).Execute(id, c),
            _ => null
        };
    }

    private static readonly Type[] _commandTypes = [typeof(ConfigureBooking)];
    private static readonly Type[] _returnTypes = [];
    private static readonly Type[] _faultTypes = [typeof(BookingFault)];

    /// <summary>
    /// Decorate comes after the interface registration in both branches, so anything resolved as
    /// ICommandHandler&lt;ConfigureBooking&gt; passes through the attribute validator. In singleton
    /// mode, the interface resolves the one concrete instance.
    /// </summary>
    static IServiceCollection IServiceTypeRegister.RegisterHandlers(IServiceCollection services, bool scoped)
    {
        if (scoped)
        {
            services.AddScoped<ICommandHandler<ConfigureBooking>, BookingConfigCommandHandler>();
            services.Decorate<ICommandHandler<ConfigureBooking>, CommandHandlerAttributeValidator<ConfigureBooking>>();
        }
        else
        {
            services.AddSingleton<BookingConfigCommandHandler>();
            services.AddSingleton<ICommandHandler<ConfigureBooking>>(sp => sp.GetRequiredService<BookingConfigCommandHandler>());
            services.Decorate<ICommandHandler<ConfigureBooking>, CommandHandlerAttributeValidator<ConfigureBooking>>();
        }
        return services;
    }

    /// <summary>
    /// These properties expose the static arrays above, which hold one command type, no return
    /// types and one fault type.
    /// </summary>
    static IEnumerable<Type> IServiceTypeRegister.CommandTypes => _commandTypes;
    static IEnumerable<Type> IServiceTypeRegister.ReturnTypes => _returnTypes;
    static IEnumerable<Type> IServiceTypeRegister.FaultTypes => _faultTypes;
}
