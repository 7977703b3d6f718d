using System.Globalization;
using BrinoRex.Resources;

namespace BrinoRex.Core;

/// <summary>
/// Looks up display text by key; a key with no text returns the key itself.
/// </summary>
public interface IBrinoRexLocalizer
{
    string this[string key] { get; }

    string this[string key, params object[] args] { get; }

    event Action? Changed;
}

/// <summary>
/// English texts from the embedded resource <c>BrinoRex.Resources.en.json</c>.
/// </summary>
public sealed class BrinoRexLocalizer : IBrinoRexLocalizer
{
    public string this[string key] => BrinoRexTexts.English.TryGetValue(key, out var text) ? text : key;

    public string this[string key, params object[] args] => string.Format(CultureInfo.CurrentCulture, this[key], args);

    public event Action? Changed { add { } remove { } }
}
