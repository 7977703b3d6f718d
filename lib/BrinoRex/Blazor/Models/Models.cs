namespace BrinoRex.Blazor.Models;

/// <summary>
/// Returns a component's documentation as markdown.
/// </summary>
public interface ISxDocService
{
    string GetDoc(string componentName);
}

/// <summary>
/// A named set of parameter values for a component.
/// </summary>
public class SxComponentPreset
{
    public string Name { get; set; } = "";

    public Dictionary<string, object?> Parameters { get; set; } = [];
}
