using MicroPlumberd;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using EvraNix.Booking.Events;
using EvraNix.Booking.ReadModels;
using EvraNix.Booking.ValueTypes;

namespace EvraNix.Booking.Processors;

/// <summary>
/// Background service that periodically syncs Office 365 calendar availability
/// and appends an AvailabilitySynced event when the published bitmap changes.
/// </summary>
public class AvailabilitySyncProcessor : BackgroundService
{
    private readonly IPlumberInstance _plumber;
    private readonly ICalendarService _calendarService;
    private readonly BookingConfigModel _configModel;
    private readonly BookingOptions _options;
    private readonly ILogger<AvailabilitySyncProcessor> _logger;

    private AvailabilityBitmap? _lastBitmap;

    public AvailabilitySyncProcessor(
        IPlumberInstance plumber,
        ICalendarService calendarService,
        BookingConfigModel configModel,
        IOptions<BookingOptions> options,
        ILogger<AvailabilitySyncProcessor> logger)
    {
        _plumber = plumber;
        _calendarService = calendarService;
        _configModel = configModel;
        _options = options.Value;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation(
            "Booking calendar: mode={Mode} (configured='{ConfiguredMode}'), implementation={Implementation}, mailbox={Mailbox}",
            _options.Calendar.EffectiveMode, _options.Calendar.Mode ?? "(not set)",
            _calendarService.GetType().Name, _options.Mailbox);

        // Wait a bit for startup to complete
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await SyncAvailabilityAsync(stoppingToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Failed to sync O365 availability");
            }

            await Task.Delay(_options.SyncInterval, stoppingToken);
        }
    }

    private async Task SyncAvailabilityAsync(CancellationToken ct)
    {
        var config = _configModel.Config;
        var tz = TimeZoneInfo.FindSystemTimeZoneById(config.TimeZone);
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, tz);
        var startDate = DateOnly.FromDateTime(now.DateTime);

        // The range is capped at 31 days because the bitmap and the loops below cover exactly 31
        // days from the start date.
        var days = Math.Min(config.MaxDaysAhead, 31);
        // Each boundary takes the zone's offset for its own midnight, so a daylight-saving change
        // inside the range does not shift the end.
        var rangeStart = new DateTimeOffset(startDate.ToDateTime(TimeOnly.MinValue), tz.GetUtcOffset(startDate.ToDateTime(TimeOnly.MinValue)));
        var rangeEnd = new DateTimeOffset(startDate.AddDays(days).ToDateTime(TimeOnly.MinValue), tz.GetUtcOffset(startDate.AddDays(days).ToDateTime(TimeOnly.MinValue)));

        var busyBlocks = await _calendarService.GetScheduleAsync(rangeStart, rangeEnd, config.TimeZone);

        // Build the single 4-week bitmap
        var bitmap = BuildBitmap(startDate, busyBlocks, tz);

        // A null last bitmap forces the first sync after start to append, so every process start
        // publishes at least one snapshot even if nothing changed.
        var changed = _lastBitmap is null || _lastBitmap != bitmap;

        if (changed)
        {
            await _plumber.AppendEvent(new AvailabilitySynced { Availability = bitmap }, _options.StreamId);
            _lastBitmap = bitmap;

            _logger.LogInformation("Synced availability: start={StartDate}, days={Days}", startDate, days);
        }
        else
        {
            _logger.LogInformation("Availability unchanged, no new snapshot");
        }

        // This heartbeat is appended on every pass, changed or not, so the stream shows each check
        // even when no new snapshot was written.
        await _plumber.AppendEvent(new AvailabilitySyncChecked { At = DateTimeOffset.UtcNow, Changed = changed }, _options.StreamId);
    }

    private AvailabilityBitmap BuildBitmap(DateOnly startDate, IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> busyBlocks, TimeZoneInfo tz)
    {
        // Start with all free (nothing busy except working-hours-outside and weekends)
        var bitmap = AvailabilityBitmap.Create(startDate, allFree: true);

        // Mark weekdays outside working hours as busy
        for (int d = 0; d < 31; d++) // Covers up to ~4.5 weeks
        {
            var date = startDate.AddDays(d);
            var dow = date.DayOfWeek;
            if (dow == DayOfWeek.Saturday || dow == DayOfWeek.Sunday)
            {
                bitmap = bitmap.MarkBusy(date, TimeOnly.MinValue, 96); // All day busy (weekend)
            }
            else
            {
                // Before working hours
                if (_options.WorkingHoursStart > TimeOnly.MinValue)
                {
                    // A 08:30 start gives 510 / 15 = 34 busy slots from midnight; minutes that
                    // don't fill a slot are dropped, so a 08:10 start blocks only up to 08:00.
                    var prefixSlots = (int)(_options.WorkingHoursStart.ToTimeSpan().TotalMinutes / 15);
                    if (prefixSlots > 0)
                        bitmap = bitmap.MarkBusy(date, TimeOnly.MinValue, prefixSlots);
                }
                // After working hours
                if (_options.WorkingHoursEnd < new TimeOnly(23, 45))
                {
                    // Slots are 15 minutes, 96 per day; a 17:00 end gives 68 slots, leaving 96 -
                    // 68 = 28 busy slots from 17:00 to midnight.
                    var endSlots = (int)(_options.WorkingHoursEnd.ToTimeSpan().TotalMinutes / 15);
                    var remaining = 96 - endSlots;
                    if (remaining > 0)
                        bitmap = bitmap.MarkBusy(date, _options.WorkingHoursEnd, remaining);
                }
            }
        }

        // Mark busy blocks from O365
        foreach (var (start, end) in busyBlocks)
        {
            var localStart = TimeZoneInfo.ConvertTime(start, tz);
            var localEnd = TimeZoneInfo.ConvertTime(end, tz);
            var date = DateOnly.FromDateTime(localStart.DateTime);
            var startTime = TimeOnly.FromDateTime(localStart.DateTime);
            // A block already in progress when the range starts is marked from its first midnight.
            if (date < startDate) (date, startTime) = (startDate, TimeOnly.MinValue);
            // Round down to slot boundary
            startTime = new TimeOnly(startTime.Hour, startTime.Minute / 15 * 15);
            // Counted from the rounded-down start, so a block that starts mid-slot still covers its
            // end. Adding 14 before dividing rounds partial slots up: a 50-minute block gives
            // (50 + 14) / 15 = 4 slots, and 60 minutes stays at 4.
            var durationSlots = ((int)(localEnd.DateTime - date.ToDateTime(startTime)).TotalMinutes + 14) / 15; // Round up
            // Busy blocks that start 31 or more days later are ignored.
            var dayIndex = date.DayNumber - startDate.DayNumber;
            if (dayIndex >= 0 && dayIndex < 31)
            {
                try
                {
                    // A block is marked across every day it covers, up to the bitmap's last slot;
                    // MarkBusy throwing out of range is caught below, so that block is skipped
                    // instead of failing the whole sync.
                    bitmap = bitmap.MarkBusy(date, startTime, Math.Min(durationSlots, (31 - dayIndex) * 96 - (startTime.Hour * 60 + startTime.Minute) / 15));
                }
                catch (ArgumentOutOfRangeException)
                {
                    _logger.LogDebug("Busy block {Start}-{End} extends beyond bitmap, truncating", start, end);
                }
            }
        }

        return bitmap;
    }
}
