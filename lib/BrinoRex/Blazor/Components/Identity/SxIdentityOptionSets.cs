/*
 * Holds fixed value-to-label tables for profile languages, themes and time zones, and exposes each
 * table's values and a label lookup that falls back to the raw value.
 */
namespace BrinoRex.Blazor.Components.Identity;

/// <summary>The language, theme and time-zone choices of a profile, with their display names.</summary>
public static class SxIdentityOptionSets
{
    private static readonly Dictionary<string, string> Languages = new() { ["en-US"] = "English (United States)", ["zh-CN"] = "中文（简体）", ["ja-JP"] = "日本語" };
    private static readonly Dictionary<string, string> Themes = new() { ["system"] = "System", ["light"] = "Light", ["dark"] = "Dark" };
    /// <summary>
    /// Keys are IANA time-zone names, plus UTC.
    /// </summary>
    private static readonly Dictionary<string, string> Timezones = new()
    {
        ["UTC"] = "UTC", ["America/New_York"] = "Eastern Time (New York)", ["America/Los_Angeles"] = "Pacific Time (Los Angeles)",
        ["Europe/London"] = "London", ["Asia/Shanghai"] = "China Standard Time (Shanghai)", ["Asia/Tokyo"] = "Japan Standard Time (Tokyo)"
    };

    public static IEnumerable<string> LanguageValues => Languages.Keys;
    public static IEnumerable<string> ThemeValues => Themes.Keys;
    public static IEnumerable<string> TimezoneValues => Timezones.Keys;

    /// <summary>
    /// Lookup is case-sensitive and falls back to the value itself: GetLanguageLabel("fr-FR")
    /// returns "fr-FR", and null gives an empty string.
    /// </summary>
    public static string GetLanguageLabel(string value) => Languages.GetValueOrDefault(value ?? "", value ?? "");
    public static string GetThemeLabel(string value) => Themes.GetValueOrDefault(value ?? "", value ?? "");
    public static string GetTimezoneLabel(string value) => Timezones.GetValueOrDefault(value ?? "", value ?? "");
}
