using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using MicroPlumberd;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Logging;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.Commands;
using EvraNix.Booking.ValueTypes;
using System.Globalization;
using System.Security.Cryptography;

namespace EvraNix.Booking.Api
{
    /// <summary>
    /// Minimal API endpoints for booking.
    /// </summary>
    public static class BookingApi
    {
        /// <summary>
        /// Header carrying the admin API key that authorises a booking-config change.
        /// </summary>
        private const string AdminKeyHeader = "X-Booking-Admin-Key";

        public static void MapBookingEndpoints(this IEndpointRouteBuilder app)
        {
            // All routes sit under this prefix, so the POST to "/" is POST /api/booking.
            var group = app.MapGroup("/api/booking");

            group.MapGet("/config", GetConfig);
            group.MapPut("/config", ConfigureBookingEndpoint);
            group.MapGet("/dates", GetAvailableDates);
            group.MapGet("/slots", GetAvailableSlots);
            group.MapPost("/", BookMeetingEndpoint);
            group.MapGet("/antiforgery", GetAntiforgeryToken);
            group.MapGet("/sink", GetSink);
        }

        /// <summary>
        /// The external-calendar sink: the events, confirmation emails and deleted event ids
        /// that <see cref="ICalendarSink"/> holds, paired with the configured calendar mode.
        /// 404 unless <see cref="ICalendarSink"/> is actually registered.
        /// </summary>
        static IResult GetSink(IServiceProvider services, IOptions<BookingOptions> options)
        {
            // GetService returns null when nothing is registered, which turns the route into a 404
            // instead of an exception.
            var sink = services.GetService<ICalendarSink>();
            if (sink == null)
                return Results.NotFound();

            return Results.Json(new
            {
                effectiveMode = options.Value.Calendar.EffectiveMode,
                mode = options.Value.Calendar.Mode,
                events = sink.Events.Select(e => new
                {
                    e.EventId,
                    attendeeName = e.AttendeeName,
                    attendeeEmail = e.AttendeeEmail,
                    date = e.Date.ToString("yyyy-MM-dd"),
                    time = e.Time.ToString("HH:mm"),
                    durationMinutes = (int)e.Duration.TotalMinutes,
                    timeZone = e.TimeZone,
                    comments = e.Comments,
                    recordedAt = e.RecordedAt,
                }),
                deletedEventIds = sink.DeletedEventIds,
                emails = sink.Emails.Select(e => new
                {
                    recipientName = e.RecipientName,
                    recipientEmail = e.RecipientEmail,
                    date = e.Date.ToString("yyyy-MM-dd"),
                    time = e.Time.ToString("HH:mm"),
                    durationMinutes = (int)e.Duration.TotalMinutes,
                    timeZone = e.TimeZone,
                    recordedAt = e.RecordedAt,
                }),
            });
        }

        /// <summary>
        /// The availability knobs the booking calendar reads to paint itself in the
        /// browser: standard meeting length, the gap reserved on either side of a booking,
        /// the configured time zone, the booking window, and the per-type duration menu.
        /// </summary>
        private static IResult GetConfig(BookingConfigModel configModel)
        {
            var config = configModel.Config;
            return Results.Json(new
            {
                duration = config.MeetingDuration.ToString(),
                durationMinutes = (int)config.MeetingDuration.TotalMinutes,
                gapBefore = config.GapBefore.ToString(),
                gapAfter = config.GapAfter.ToString(),
                timeZone = config.TimeZone,
                maxDaysAhead = config.MaxDaysAhead,
                minAdvanceTime = config.MinAdvanceTime.ToString(),
                types = config.Types.Select(t => new { key = t.Key.Value, durationMinutes = (int)t.Duration.TotalMinutes }),
            });
        }

        /// <summary>
        /// Replaces the booking configuration with the self-sufficient admin-UI payload.
        /// </summary>
        static async Task<IResult> ConfigureBookingEndpoint(HttpContext context, ICommandBus commandBus, BookingConfigModel configModel, IOptions<BookingOptions> options, ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger("BookingApi");

            var adminKey = options.Value.AdminApiKey;
            // With no admin key configured the endpoint answers 404, so config changes stay
            // disabled rather than open to anyone. This check also guarantees that IsAuthorised
            // never compares against an empty key.
            if (string.IsNullOrEmpty(adminKey))
            {
                logger.LogWarning("Booking config change refused: Booking:AdminApiKey is not configured");
                return Results.NotFound();
            }
            if (!IsAuthorised(context, adminKey))
            {
                logger.LogWarning("Booking config change refused: bad or missing {Header}", AdminKeyHeader);
                return Results.Json(new { code = "unauthorized", reason = "Invalid admin key." }, statusCode: 401);
            }

            ConfigureBookingRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync<ConfigureBookingRequest>();
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Booking config change rejected: invalid request body");
                return Results.BadRequest(new { code = "invalid_request", reason = "Invalid request body." });
            }
            if (request == null)
                return Results.BadRequest(new { code = "invalid_request", reason = "Request body is required." });

            // Each omitted field falls back to the stored value rather than to a
            // blank/hardcoded default.
            var current = configModel.Config;
            // A supplied value is used even when it is zero; only an omitted (null) field keeps
            // the stored value. For example, 45 becomes 00:45:00.
            var meetingDuration = request.MeetingDurationMinutes is { } standardMinutes
                ? TimeSpan.FromMinutes(standardMinutes)
                : current.MeetingDuration;

            IReadOnlyList<MeetingTypeSpec> types;
            // A null list keeps the stored types. An empty list is sent as-is and replaces them
            // with none.
            if (request.MeetingTypes == null)
                types = current.Types;
            else
            {
                var list = new List<MeetingTypeSpec>(request.MeetingTypes.Count);
                foreach (var row in request.MeetingTypes)
                {
                    // One blank key rejects the whole request. Because the list is built in full
                    // before any command is sent, a partial type list is never stored.
                    if (!MeetingTypeKey.TryParse(row.Key, null, out var key))
                        return Results.BadRequest(new { code = "invalid_meeting_types", reason = "A meeting type key is blank." });
                    list.Add(new MeetingTypeSpec(key, TimeSpan.FromMinutes(row.DurationMinutes)));
                }
                types = list;
            }

            var cmd = new ConfigureBooking
            {
                MeetingDuration = meetingDuration,
                GapBefore = request.GapBeforeMinutes is { } gapBefore ? TimeSpan.FromMinutes(gapBefore) : current.GapBefore,
                GapAfter = request.GapAfterMinutes is { } gapAfter ? TimeSpan.FromMinutes(gapAfter) : current.GapAfter,
                MinAdvanceTime = request.MinAdvanceHours is { } advanceHours ? TimeSpan.FromHours(advanceHours) : current.MinAdvanceTime,
                MaxDaysAhead = request.MaxDaysAhead ?? current.MaxDaysAhead,
                TimeZone = request.TimeZone ?? current.TimeZone,
                MeetingTypes = types
            };

            try
            {
                // Every config change goes to the one configured stream id, so the latest accepted
                // command replaces the previous one.
                await commandBus.SendAsync(options.Value.StreamId, cmd);
                logger.LogInformation(
                    "Booking configured: standard={MeetingDuration}, gaps={GapBefore}/{GapAfter}, notice={MinAdvance}, days={MaxDaysAhead}, tz={TimeZone}, types=[{Types}]",
                    cmd.MeetingDuration, cmd.GapBefore, cmd.GapAfter, cmd.MinAdvanceTime, cmd.MaxDaysAhead, cmd.TimeZone,
                    string.Join(", ", types.Select(t => $"{t.Key}:{t.Duration.TotalMinutes:0}m")));
                return Results.Json(new { ok = true });
            }
            catch (FaultException<BookingFault> ex)
            {
                logger.LogWarning("Booking config rejected: {Code} — {Reason}", ex.Data.Code, ex.Data.Reason);
                // The fault supplies the HTTP status, so the aggregate decides between codes such
                // as 400 and 409 rather than this endpoint.
                return Results.Json(new { code = ex.Data.Code, reason = ex.Data.Reason }, statusCode: ex.Code);
            }
        }

        /// <summary>
        /// A constant-time comparison of the presented key against the configured one, so the
        /// gate cannot be probed a character at a time.
        /// </summary>
        private static bool IsAuthorised(HttpContext context, string adminKey)
        {
            var presented = context.Request.Headers[AdminKeyHeader].ToString();
            // A missing or empty header is refused before any comparison, so an empty value never
            // reaches FixedTimeEquals.
            if (string.IsNullOrEmpty(presented))
                return false;

            var presentedBytes = System.Text.Encoding.UTF8.GetBytes(presented);
            var expectedBytes = System.Text.Encoding.UTF8.GetBytes(adminKey);
            // The key is compared as UTF-8 bytes, so a key with non-ASCII characters must be sent
            // in the header exactly as configured. Byte arrays of different lengths compare as
            // false.
            return CryptographicOperations.FixedTimeEquals(presentedBytes, expectedBytes);
        }

        /// <summary>
        /// Get available dates for the specified meeting type.
        /// </summary>
        private static IResult GetAvailableDates(string type, AvailableSlotsModel slotsModel, BookingConfigModel configModel)
        {
            if (!TryReadMeetingType(type, configModel, out var meetingType))
                return Results.BadRequest(new { code = "invalid_meeting_type", reason = "Unknown meeting type." });

            var dates = slotsModel.GetAvailableDates(meetingType);
            return Results.Json(dates.Select(d => d.ToString("yyyy-MM-dd")));
        }

        /// <summary>
        /// Get available time slots for a specific date and meeting type, as UTC-offset
        /// ISO-8601 so the browser can keep showing the instant in its own local time.
        /// </summary>
        private static IResult GetAvailableSlots(string date, string type, AvailableSlotsModel slotsModel, BookingConfigModel configModel)
        {
            if (!DateOnly.TryParse(date, out var dateOnly))
                return Results.BadRequest(new { error = "Invalid date format. Use yyyy-MM-dd." });

            if (!TryReadMeetingType(type, configModel, out var meetingType))
                return Results.BadRequest(new { code = "invalid_meeting_type", reason = "Unknown meeting type." });

            var slots = slotsModel.GetAvailableSlotsAsDateTimeOffset(dateOnly, meetingType);
            // zzz writes the offset as +02:00, which is what lets the browser rebuild the exact
            // instant.
            return Results.Json(slots.Select(dto => dto.ToString("yyyy-MM-ddTHH:mm:sszzz")));
        }

        /// <summary>
        /// Turns the request's optional external reference into the booking's.
        /// Tolerant by design: a booking never fails because a link's id is malformed.
        /// An absent reference is the normal case and logs nothing; a supplied one that
        /// does not parse is refused rather than guessed at, and logged, because it
        /// almost always means a link was mangled in transit and the booking is about
        /// to proceed unlinked to whoever sent the visitor here.
        /// </summary>
        internal static ExternalReference? ReadReference(string? supplied, ILogger logger)
        {
            // Whitespace-only counts as absent, so it is neither parsed nor logged.
            if (string.IsNullOrWhiteSpace(supplied))
                return null;

            if (ExternalReference.TryParse(supplied, null, out var reference))
                return reference;

            logger.LogWarning(
                "Booking reference dropped: '{Reference}' is not kind:value (e.g. offer:pe-3f2a). " +
                "The booking proceeds without it, so nothing links this meeting back to whatever sent the visitor here",
                supplied);
            return null;
        }

        /// <summary>
        /// Resolves an optional <c>meetingType</c> request field against what the
        /// administrator actually configured. An absent field is the standard sitting, for
        /// existing integrations; an unrecognised key is refused rather than guessed at.
        /// </summary>
        internal static bool TryReadMeetingType(string? type, BookingConfigModel configModel, out MeetingTypeKey meetingType)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                meetingType = MeetingTypeKey.Standard;
                return true;
            }
            // A key must both parse and be one the administrator configured. An absent type
            // becomes Standard without the HasType check.
            return MeetingTypeKey.TryParse(type, null, out meetingType) && configModel.Config.HasType(meetingType);
        }

        /// <summary>
        /// Book a meeting. The request names a calendar day and a wall-clock time; the
        /// aggregate validates that exact pair with no further geometry.
        /// </summary>
        private static async Task<IResult> BookMeetingEndpoint(HttpContext context, ICommandBus commandBus, IAntiforgery antiforgery, BookingConfigModel configModel, ILoggerFactory loggerFactory)
        {
            var logger = loggerFactory.CreateLogger("BookingApi");
            try
            {
                // The token is checked before the body is read, so a request without a token never
                // gets its body parsed.
                await antiforgery.ValidateRequestAsync(context);
            }
            catch (AntiforgeryValidationException)
            {
                logger.LogWarning("Booking request rejected: invalid antiforgery token");
                return Results.Json(new { code = "invalid_token", reason = "Invalid security token. Please refresh the page." }, statusCode: 403);
            }

            BookMeetingRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync<BookMeetingRequest>();
            }
            catch
            {
                logger.LogWarning("Booking request rejected: invalid request body");
                return Results.BadRequest(new { code = "invalid_request", reason = "Invalid request body." });
            }
            if (request == null)
            {
                logger.LogWarning("Booking request rejected: empty request body");
                return Results.BadRequest(new { code = "invalid_request", reason = "Request body is required." });
            }

            logger.LogInformation("Booking request received: dateTime={DateTime}, date={Date}, time={Time}, ref={Reference}",
                request.DateTime, request.Date, request.Time, request.Reference);

            DateOnly date;
            TimeOnly time;
            // A parseable DateTime wins over Date/Time. If DateTime is present but unparseable,
            // the request quietly falls back to Date and Time, and only those are checked. The
            // instant is shifted into the configured zone, so 09:00+00:00 with a zone at +02:00
            // books 11:00 local.
            if (request.DateTime != null && DateTimeOffset.TryParse(request.DateTime, out var dto))
            { 
                // The configured TimeZone must be an id that the host's time-zone database
                // recognises.
                var tz = TimeZoneInfo.FindSystemTimeZoneById(configModel.Config.TimeZone);
                var local = TimeZoneInfo.ConvertTime(dto, tz);
                // local.DateTime is the wall-clock reading in the configured zone, and that
                // wall-clock pair is what the aggregate validates. Seconds carry over into time.
                date = DateOnly.FromDateTime(local.DateTime);
                time = TimeOnly.FromDateTime(local.DateTime);
            }
            else
            {
                if (!DateOnly.TryParse(request.Date, out date))
                    return Results.BadRequest(new { code = "invalid_date", reason = "Invalid date format." });
                if (!TimeOnly.TryParse(request.Time, out time))
                    return Results.BadRequest(new { code = "invalid_time", reason = "Invalid time format." });
            }

            if (!TryReadMeetingType(request.MeetingType, configModel, out var meetingType))
                return Results.BadRequest(new { code = "invalid_meeting_type", reason = "Unknown meeting type." });

            var reference = ReadReference(request.Reference, logger);

            // The id is chosen here, the command is addressed to it, and it is returned to the
            // caller only on success.
            var bookingId = BookingId.New();
            var cmd = new BookMeeting
            {
                Name = request.Name,
                Email = request.Email,
                Phone = request.Phone,
                Comments = request.Comments,
                Date = date,
                Time = time,
                MeetingType = meetingType,
                Reference = reference
            };

            try
            {
                await commandBus.SendAsync(bookingId, cmd);
                logger.LogInformation("Booking confirmed: {BookingId} on {Date} at {Time} (ref={Reference})",
                    bookingId, date, time, reference);
                return Results.Json(new
                {
                    bookingId = bookingId.ToString(),
                    ok = true,
                    referenced = string.IsNullOrWhiteSpace(request.Reference) ? null : (bool?)(reference is not null)
                });
            }
            catch (FaultException<BookingFault> ex)
            {
                logger.LogWarning("Booking rejected: {Code} — {Reason} (Date={Date}, Time={Time}, ref={Reference})",
                    ex.Data.Code, ex.Data.Reason, date, time, reference);
                return Results.Json(new { code = ex.Data.Code, reason = ex.Data.Reason }, statusCode: ex.Code);
            }
        }

        /// <summary>
        /// Get a fresh antiforgery token pair. The page calls this on load; without it
        /// the first <c>POST /api/booking</c> has no token to present and is rejected.
        /// </summary>
        private static IResult GetAntiforgeryToken(HttpContext context, IAntiforgery antiforgery)
        {
            // This also writes the cookie half of the pair to the response. The page must echo
            // requestToken under headerName on the POST.
            var tokens = antiforgery.GetAndStoreTokens(context);
            return Results.Json(new
            {
                requestToken = tokens.RequestToken,
                headerName = tokens.HeaderName
            });
        }

    }
}
