namespace BrinoRex.Admin.Models;

/// <summary>
/// Defined as duplicate from Sx.Core/Models/RuntimeMode.cs to avoid circular dependency (Sx.Admin <=> Sx)
/// </summary>
[Obsolete("Use SxRuntimeMode from BrinoRex.Core")]
public enum RuntimeMode
{
    /// <summary>
    /// This enum is marked obsolete. New code should use SxRuntimeMode instead.
    /// </summary>
    Blazor,     // Blazor Components (Server/Wasm)
    WebComponent,   // Webcomponent (Shadow DOM)
    Config      // Config-Mode
}
