/*
 * Holds two preview seed colors and raises OnChanged only when either actually changes, ignoring
 * equal assignments; NotifyChanged forces a refresh without a change.
 */
namespace BrinoRex.Admin.Services;

/// <summary>
/// 主题色预览共享状态，用于管理员主题色实时预览。
/// 非持久化，仅为同一会话内的临时覆盖。
/// </summary>
public class ColorPreviewState
{
    private string _primary = "#F7630C";
    private string _background;

    public string PrimarySeedHex { get => _primary; set { if (_primary == value) return; _primary = value; OnChanged?.Invoke(); } }
    public string BackgroundSeedHex {
        get => _background;
        set { if (_background == value) return; _background = value; OnChanged?.Invoke(); }
    }

    public event Action? OnChanged;

    public void NotifyChanged()
    {
        OnChanged?.Invoke();
    }
}
