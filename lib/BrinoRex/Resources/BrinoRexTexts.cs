using System.Text.Json;

namespace BrinoRex.Resources;

/// <summary>
/// The display texts shipped with the library, by key.
/// </summary>
public static class BrinoRexTexts
{
    private static readonly Lazy<IReadOnlyDictionary<string, string>> EnglishTexts = new(() =>
    {
        using var stream = typeof(BrinoRexTexts).Assembly.GetManifestResourceStream("BrinoRex.Resources.en.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    });

    /// <summary>The English texts from <c>Resources/en.json</c>.</summary>
    public static IReadOnlyDictionary<string, string> English => EnglishTexts.Value;
}
