namespace BrinoRex.Core;

/// <summary>
/// The colour scheme the user chose; <see cref="Changed"/> fires when it changes.
/// </summary>
public interface IThemeState
{
    string Mode { get; set; }

    event Action? Changed;
}

public sealed class ThemeState : IThemeState
{
    private string _mode = "light";

    public string Mode
    {
        get => _mode;
        set { if (_mode == value) return; _mode = value; Changed?.Invoke(); }
    }

    public event Action? Changed;
}
