using BrinoRex.Blazor.Models;
namespace BrinoRex.Admin.Models;
/// <summary>
/// 向后兼容名称；实际建议直接使用 <see cref="SxComponentPreset"/>。
/// </summary>
[Obsolete("Use SxComponentPreset from BrinoRex.Core")]
public class ComponentPreset : SxComponentPreset
{
}
