using System.Globalization;

namespace NATViewer;

/// <summary>
/// Time-zone choices and the clock and validity texts shown in the chosen zone. Fixed to en-US,
/// like the status line, so the texts do not vary with the user's locale.
/// </summary>
public static class TimeFmt
{
    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// IANA ids, west to east. Only zones whose Windows and ICU names both give the right initials
    /// are listed: Windows names London's standard time "GMT Standard Time".
    /// </summary>
    public static readonly (string id, string city)[] Zones =
    {
        ("America/Los_Angeles", "Los Angeles"),
        ("America/Denver", "Denver"),
        ("America/Chicago", "Chicago"),
        ("America/New_York", "New York"),
        ("America/Halifax", "Halifax"),
        ("America/St_Johns", "St. John's"),
        ("UTC", "UTC"),
    };

    public static readonly (int ms, string label)[] Polls =
    {
        (30000, "Every 30 seconds"),
        (60000, "Every minute"),
        (300000, "Every 5 minutes"),
        (900000, "Every 15 minutes"),
    };

    /// <summary>An unknown id falls back to UTC rather than failing, so a bad setting still shows times.</summary>
    public static TimeZoneInfo Tz(string id) =>
        TimeZoneInfo.TryFindSystemTimeZoneById(id, out var tz) ? tz : TimeZoneInfo.Utc;

    /// <summary>
    /// The zone's short name at that instant, from the initials of its standard or daylight name
    /// (Central Daylight Time → CDT), since .NET carries no abbreviations of its own.
    /// </summary>
    public static string Abbrev(string id, DateTimeOffset at)
    {
        var tz = Tz(id);
        if (tz.Id == TimeZoneInfo.Utc.Id) return "UTC";
        var name = tz.IsDaylightSavingTime(at) ? tz.DaylightName : tz.StandardName;
        return string.Concat(name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(w => char.ToUpperInvariant(w[0])));
    }

    /// <summary>The local clock reads in 12-hour form like the status line; UTC stays 24-hour, as pilots read it.</summary>
    public static string Clock(DateTimeOffset now, string id, bool twelveHour)
    {
        var local = TimeZoneInfo.ConvertTime(now, Tz(id));
        return local.ToString(twelveHour ? "h:mm:ss tt" : "HH:mm:ss", En);
    }

    /// <summary>For example "Chicago · CST (UTC−6)"; the offset is the one in force at now.</summary>
    public static string ZoneLabel(string id, string city, DateTimeOffset now)
    {
        var offset = Tz(id).GetUtcOffset(now);
        var sign = offset < TimeSpan.Zero ? "−" : "+";
        var abs = offset.Duration();
        var hours = abs.Minutes == 0 ? $"{abs.Hours}" : $"{abs.Hours}:{abs.Minutes:00}";
        return $"{city} · {Abbrev(id, now)} (UTC{sign}{hours})";
    }

    /// <summary>
    /// A track's validity in UTC and in the chosen zone, for example "0100Z–0800Z · 7:00 PM–2:00 AM
    /// CST". The short name is the one at the start, when the track comes into force.
    /// </summary>
    public static string ValidWindow(string startIso, string endIso, string id)
    {
        const DateTimeStyles Utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
        if (!DateTimeOffset.TryParse(startIso, CultureInfo.InvariantCulture, Utc, out var start)
            || !DateTimeOffset.TryParse(endIso, CultureInfo.InvariantCulture, Utc, out var end))
            return "";
        var tz = Tz(id);
        var ls = TimeZoneInfo.ConvertTime(start, tz);
        var le = TimeZoneInfo.ConvertTime(end, tz);
        return $"{start.UtcDateTime:HHmm}Z–{end.UtcDateTime:HHmm}Z · {ls.ToString("h:mm tt", En)}–{le.ToString("h:mm tt", En)} {Abbrev(id, start)}";
    }
}
