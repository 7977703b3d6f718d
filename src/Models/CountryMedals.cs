/*
 * Supplies a fixed, hard-coded list of fifteen per-country medal records, each holding a display
 * code, a name and gold, silver and bronze counts, with the total derived on read rather than
 * stored. Every call builds a fresh list, so sorting or editing it never affects later calls.
 */
using System.Collections.Generic;

namespace BrinoRex.Admin.Models;

public class CountryMedals
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Gold { get; set; }
    public int Silver { get; set; }
    public int Bronze { get; set; }
    /// <summary>
    /// Computed from the three counts on each read, so it can never disagree with them; for the
    /// first entry 39 + 41 + 33 gives 113.
    /// </summary>
    public int Total => Gold + Silver + Bronze;
}

public static class CountryMedalsGenerator
{
    public static List<CountryMedals> GetOlympicMedals()
    {
        // The entries are ordered neither by gold nor by total, so callers that need a ranking
        // must sort the list themselves.
        return new List<CountryMedals>
        {
            new() { Code = "🇺🇸", Name = "United States", Gold = 39, Silver = 41, Bronze = 33 },
            new() { Code = "🇨🇳", Name = "China", Gold = 38, Silver = 32, Bronze = 18 },
            new() { Code = "🇷🇺", Name = "ROC", Gold = 20, Silver = 28, Bronze = 23 },
            new() { Code = "🇬🇧", Name = "Great Britain", Gold = 22, Silver = 21, Bronze = 22 },
            new() { Code = "🇯🇵", Name = "Japan", Gold = 27, Silver = 14, Bronze = 17 },
            new() { Code = "🇦🇺", Name = "Australia", Gold = 17, Silver = 7, Bronze = 22 },
            new() { Code = "🇮🇹", Name = "Italy", Gold = 10, Silver = 10, Bronze = 20 },
            new() { Code = "🇩🇪", Name = "Germany", Gold = 10, Silver = 11, Bronze = 16 },
            new() { Code = "🇳🇱", Name = "Netherlands", Gold = 10, Silver = 12, Bronze = 14 },
            new() { Code = "🇫🇷", Name = "France", Gold = 10, Silver = 12, Bronze = 11 },
            new() { Code = "🇰🇷", Name = "South Korea", Gold = 6, Silver = 4, Bronze = 10 },
            new() { Code = "🇳🇿", Name = "New Zealand", Gold = 7, Silver = 6, Bronze = 7 },
            new() { Code = "🇨🇺", Name = "Cuba", Gold = 7, Silver = 3, Bronze = 5 },
            new() { Code = "🇭🇺", Name = "Hungary", Gold = 6, Silver = 7, Bronze = 7 },
            new() { Code = "🇧🇷", Name = "Brazil", Gold = 7, Silver = 6, Bronze = 8 },
        };
    }
}
