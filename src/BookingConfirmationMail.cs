/*
 * Builds the subject, plain-text body and HTML body of a booking confirmation email from the
 * booking's date, time, duration, time zone, recipient name and optional comments. Each public
 * method first resolves a MailWords set through Words, so every part of one mail uses the same
 * language, and unknown or null codes fall back to English. TextFor and HtmlFor lay out the same
 * content in the same order, and both use FormatDuration for the duration line. Nothing is cached
 * or shared between calls, so each call builds fresh strings.
 */
using System.Net;

namespace EvraNix.Booking;

// Renderers for the booking confirmation email — pure functions over the booking data. Two entry points:
// TextFor is the plain-text body for non-HTML clients; HtmlFor is the hybrid HTML alternative.
public static class BookingConfirmationMail
{
    // Fixed, English-only — brand elements never translate.
    private const string Footer = "Brightline · brightline.example";
    /// <summary>
    /// Used only for the top border of the details block in HtmlFor; the plain-text body has no
    /// color.
    /// </summary>
    private const string BrandYellow = "#F8BD26";

    // Every translatable bit of the mail in one record, so each language is one
    // declarative literal.
    private sealed record MailWords(
        string Lang,
        string Subject,
        string Greeting,
        string Confirmed,
        string DateLabel,
        string TimeLabel,
        string DurationLabel,
        string CommentsLabel,
        string HoursUnit,
        string MinutesUnit,
        string IcsAttached,
        string SignOff,
        string Team);

    // Subject carries the meeting date and time so it reads well in inbox previews; the language is
    // the same choice the rest of the mail uses.
    public static string Subject(string language, DateOnly date, TimeOnly time)
        => $"{Words(language).Subject}, {date:yyyy-MM-dd} {time:HH:mm}";

    // The full plain-text confirmation body.
    public static string TextFor(string language, string recipientName, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments)
    {
        // Date and time use the fixed yyyy-MM-dd and HH:mm patterns, so only the labels change
        // with language, never the date format.
        var w = Words(language);
        // The raw literal's indentation is stripped relative to its closing quotes, so each line
        // of the result starts at column zero.
        var lines = $"""
                     {string.Format(w.Greeting, recipientName)}

                     {w.Confirmed}

                     {w.DateLabel}: {date:yyyy-MM-dd}
                     {w.TimeLabel}: {time:HH:mm} ({timeZone})
                     {w.DurationLabel}: {FormatDuration(w, duration)}
                     """;
        // Null, empty or whitespace-only comments add no label at all. Otherwise the text is
        // trimmed and placed after a blank line, before the invite note.
        if (!string.IsNullOrWhiteSpace(comments))
            lines += $"\n\n{w.CommentsLabel}:\n{comments.Trim()}";

        // The optional comments already sit inside lines, so the invite note, sign-off and footer
        // always come last.
        return $"""
                {lines}

                {w.IcsAttached}

                {w.SignOff}
                {w.Team}

                {Footer}
                """;
    }

    // Hybrid HTML alternative: system font stacks (no web fonts), inline styles (no <style> block),
    // 560px single-column table layout, and a solid #F8BD26 top border on the details block —
    // never a gradient. Content mirrors TextFor for the chosen language.
    public static string HtmlFor(string language, string recipientName, DateOnly date, TimeOnly time, TimeSpan duration, string timeZone, string comments)
    {
        // Every piece of inline text below goes through E, including the localized words. w.Lang
        // is inserted raw because it is always one of the fixed codes from Words.
        static string E(string value) => WebUtility.HtmlEncode(value);
        // Row encodes its own arguments, so callers pass plain text; pre-encoding here would
        // double-escape entities such as &amp;.
        static string Row(string label, string value) => $"""
                                                          <tr>
                                                          <td style="padding:4px 0;color:#4a4a58;width:40%;">{WebUtility.HtmlEncode(label)}</td>
                                                          <td style="padding:4px 0;font-weight:600;">{WebUtility.HtmlEncode(value)}</td>
                                                          </tr>
                                                          """;

        var w = Words(language);
        // The time zone string is shown as given, in parentheses after the time, and Row escapes
        // it along with the rest.
        var rows = Row(w.DateLabel, $"{date:yyyy-MM-dd}")
                   + Row(w.TimeLabel, $"{time:HH:mm} ({timeZone})")
                   + Row(w.DurationLabel, FormatDuration(w, duration));
        // HTML encoding does not turn line breaks into <br>, so the pre-wrap style is what keeps
        // the sender's line breaks visible.
        var commentsBlock = string.IsNullOrWhiteSpace(comments)
            ? string.Empty
            : $"""
               <hr style="border:0;border-top:1px solid #e6e6ec;margin:24px 0;">
               <p style="margin:0 0 6px 0;color:#4a4a58;font-size:14px;">{E(w.CommentsLabel)}</p>
               <p style="margin:0;white-space:pre-wrap;">{E(comments.Trim())}</p>
               """;

        // An outer full-width table centers a 560px card, and the width attribute and max-width
        // style together hold that width in clients that honor only one of them. The title uses
        // the localized subject without the date and time that Subject adds.
        return $"""
                <!DOCTYPE html>
                <html lang="{w.Lang}">
                <head>
                <meta charset="utf-8">
                <meta name="viewport" content="width=device-width, initial-scale=1">
                <title>{E(w.Subject)}</title>
                </head>
                <body style="margin:0;padding:0;background-color:#f4f4f6;">
                <table role="presentation" width="100%" cellpadding="0" cellspacing="0" border="0" style="background-color:#f4f4f6;">
                <tr>
                <td align="center" style="padding:24px 12px;">
                <table role="presentation" width="560" cellpadding="0" cellspacing="0" border="0" style="width:100%;max-width:560px;background-color:#ffffff;border-radius:10px;padding:32px;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;color:#161620;font-size:16px;line-height:1.55;">
                <tr>
                <td>
                <p style="margin:0 0 20px 0;font-size:17px;">{E(string.Format(w.Greeting, recipientName))}</p>
                <p style="margin:0 0 24px 0;">{E(w.Confirmed)}</p>
                <table role="presentation" cellpadding="0" cellspacing="0" border="0" style="width:100%;border-top:3px solid {BrandYellow};background-color:#fafafb;border-radius:6px;">
                <tr><td style="padding:16px 20px;">
                <table role="presentation" cellpadding="0" cellspacing="0" border="0" style="width:100%;font-size:15px;">
                {rows}
                </table>
                </td></tr>
                </table>
                {commentsBlock}
                <p style="margin:24px 0 24px 0;color:#4a4a58;font-size:14px;">{E(w.IcsAttached)}</p>
                <p style="margin:0;">{E(w.SignOff)}<br>{E(w.Team)}</p>
                </td>
                </tr>
                </table>
                <p style="margin:20px 0 0 0;color:#8a8a98;font-size:12px;font-family:-apple-system,BlinkMacSystemFont,'Segoe UI',Roboto,Helvetica,Arial,sans-serif;">{E(Footer)}</p>
                </td>
                </tr>
                </table>
                </body>
                </html>
                """;
    }

    private static string FormatDuration(MailWords w, TimeSpan duration)
    {
        // The cast truncates toward zero and is not capped at 24, so 1 day 2 hours gives 26.
        // Seconds are dropped entirely.
        var hours = (int)duration.TotalHours;
        var minutes = duration.Minutes;
        // Under one hour only minutes show: 45 minutes gives "45 minutes", and anything under a
        // minute gives "0 minutes".
        if (hours == 0) return $"{minutes} {w.MinutesUnit}";
        // In English, 90 minutes gives hours 1 and minutes 30, so "1 h 30 minutes"; exactly 2
        // hours gives "2 h".
        return minutes == 0 ? $"{hours} {w.HoursUnit}" : $"{hours} {w.HoursUnit} {minutes} {w.MinutesUnit}";
    }

    /// <summary>
    /// Trimming and lowercasing let " DE " match "de". A null language reaches the switch as null
    /// and takes the default, as does a regional code such as "pl-PL". Each Greeting holds a {0}
    /// slot that TextFor and HtmlFor fill with the recipient name through string.Format.
    /// </summary>
    private static MailWords Words(string language) => language?.Trim().ToLowerInvariant() switch
    {
        "pl" => new MailWords(
            "pl",
            "Potwierdzenie spotkania — Brightline",
            "Dzień dobry, {0},",
            "Potwierdzamy Twoje spotkanie:",
            "Data",
            "Godzina",
            "Czas trwania",
            "Twoja wiadomość",
            "godz.",
            "min",
            "Zaproszenie do kalendarza jest załączone do tej wiadomości.",
            "Do zobaczenia,",
            "Zespół Brightline"),
        "de" => new MailWords(
            "de",
            "Terminbestätigung — Brightline",
            "Guten Tag {0},",
            "Ihr Termin ist bestätigt:",
            "Datum",
            "Uhrzeit",
            "Dauer",
            "Ihre Nachricht",
            "Std.",
            "Min.",
            "Die Kalendereinladung ist dieser Nachricht angehängt.",
            "Bis bald,",
            "Ihr Brightline Team"),
        _ => new MailWords(
            "en",
            "Meeting confirmed — Brightline",
            "Hi {0},",
            "Your meeting has been confirmed:",
            "Date",
            "Time",
            "Duration",
            "Your message",
            "h",
            "minutes",
            "A calendar invite is attached to this email.",
            "See you soon,",
            "The Brightline Team")
    };
}
