/*
 * Renders a panel in one of three height modes taken from State: a header with an icon, the title
 * and three mode buttons, then ChildContent, then an inline style block. AddStateButton builds
 * each button, localizing its tooltip and wiring its click to SetState, which stores the new mode
 * and reports it through StateChanged for a two-way-bound parent. The mode becomes a CSS modifier
 * class, and the styles hide the content area when the panel is minimized.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using BrinoRex.Blazor.Components;
using BrinoRex.Core;
using System.Threading.Tasks;

namespace BrinoRex.Admin.Components;

/// <summary>
/// A workbench-style panel that can be Minimized, Split, or Full.
/// </summary>
public class SxAdminPanel : ComponentBase
{
    /// <summary>
    /// The lowercased member names form the CSS modifier class, so renaming a member breaks its
    /// style rule; Split yields sx-wb-panel--split.
    /// </summary>
    public enum PanelState
    {
        Minimized,
        Split,
        Full
    }

    /// <summary>
    /// Written after the panel on every render, so each panel instance adds its own copy of these
    /// rules. The minimized height equals the 40px header, leaving only the header visible.
    /// </summary>
    private const string PanelStyles =
        "<style>\n" +
        "    .sx-wb-panel {\n" +
        "        display: flex;\n" +
        "        flex-direction: column;\n" +
        "        background: var(--sx-colorNeutralBackground1);\n" +
        "        border-top: 1px solid var(--sx-colorNeutralStroke1);\n" +
        "        transition: height 0.3s cubic-bezier(0.4, 0, 0.2, 1);\n" +
        "        position: relative;\n" +
        "        z-index: 100;\n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel--minimized { height: 40px; }\n" +
        "    .sx-wb-panel--split { height: 40vh; }\n" +
        "    .sx-wb-panel--full { \n" +
        "        position: absolute;\n" +
        "        bottom: 0;\n" +
        "        left: 0;\n" +
        "        right: 0;\n" +
        "        height: 100%; \n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel-header {\n" +
        "        height: 40px;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        justify-content: space-between;\n" +
        "        padding: 0 1rem;\n" +
        "        background: var(--sx-colorNeutralBackground2);\n" +
        "        flex-shrink: 0;\n" +
        "        cursor: default;\n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel-title {\n" +
        "        font-size: 0.75rem;\n" +
        "        font-weight: 600;\n" +
        "        display: flex;\n" +
        "        align-items: center;\n" +
        "        color: var(--sx-colorNeutralForeground2);\n" +
        "        text-transform: uppercase;\n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel-actions {\n" +
        "        display: flex;\n" +
        "        gap: 4px;\n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel-content {\n" +
        "        flex: 1;\n" +
        "        overflow: hidden; /* Nested scrolling */\n" +
        "        display: flex;\n" +
        "        flex-direction: column;\n" +
        "    }\n" +
        "\n" +
        "    .sx-wb-panel--minimized .sx-wb-panel-content {\n" +
        "        display: none;\n" +
        "    }\n" +
        "</style>";

    /// <summary>
    /// SetState overwrites this locally, so the mode changes even with no StateChanged handler
    /// bound, but a parent re-render that passes State sets it back.
    /// </summary>
    [Parameter] public PanelState State { get; set; } = PanelState.Split;
    [Parameter] public EventCallback<PanelState> StateChanged { get; set; }

    [Parameter] public string Title { get; set; } = "Panel";
    [Parameter] public string TitleIcon { get; set; } = "file-lines";
    [Parameter] public RenderFragment ChildContent { get; set; } = default!;

    [Parameter] public string? Class { get; set; }
    [Parameter] public string? Style { get; set; }

    [Inject] private IBrinoRexLocalizer L { get; set; } = default!;

    /// <summary>
    /// The click callbacks use this component as their receiver, so the panel re-renders after
    /// SetState finishes and by then shows the assigned mode.
    /// </summary>
    private async Task SetState(PanelState newState)
    {
        State = newState;
        await StateChanged.InvokeAsync(State);
    }

    /// <summary>
    /// Sequence numbers stay fixed per position for render-tree diffing; each AddStateButton call
    /// uses six numbers from its start, so the buttons take 16–21, 23–28 and 30–35, with the markup
    /// in the gaps.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // A null Class leaves a trailing space, which the class list ignores; State Full gives
        // "sx-wb-panel sx-wb-panel--full ".
        builder.AddAttribute(1, "class", $"sx-wb-panel sx-wb-panel--{State.ToString().ToLower()} {Class}");
        builder.AddAttribute(2, "style", Style);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "sx-wb-panel-header");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sx-wb-panel-title");
        builder.OpenComponent<SxIcon>(7);
        builder.AddComponentParameter(8, "Name", TitleIcon);
        builder.AddComponentParameter(9, "Class", "me-2");
        builder.CloseComponent();
        builder.AddMarkupContent(10, "\n            ");
        builder.OpenElement(11, "span");
        builder.AddContent(12, Title);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n        ");

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "sx-wb-panel-actions");
        AddStateButton(builder, 16, "minus", PanelState.Minimized, "Panel.Minimize");
        builder.AddMarkupContent(22, "\n            ");
        AddStateButton(builder, 23, "window-restore", PanelState.Split, "Panel.SplitScreen");
        builder.AddMarkupContent(29, "\n            ");
        AddStateButton(builder, 30, "expand", PanelState.Full, "Panel.FullScreen");
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(36, "\n    ");

        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "sx-wb-panel-content");
        builder.AddContent(39, ChildContent);
        builder.CloseElement();

        builder.CloseElement();
        builder.AddMarkupContent(40, "\n\n\n");
        // Emitted after the panel's closing element, so the style block is a sibling of the panel,
        // not a child.
        builder.AddMarkupContent(41, PanelStyles);
    }

    /// <summary>
    /// Writes one SxButton at sequence through sequence + 5, so callers must leave six numbers
    /// free. The lambda captures target, so each button sets the mode it was built for.
    /// </summary>
    private void AddStateButton(RenderTreeBuilder builder, int sequence, string icon, PanelState target, string titleKey)
    {
        string title = L[titleKey];

        builder.OpenComponent<SxButton>(sequence);
        builder.AddComponentParameter(sequence + 1, "Appearance", ButtonAppearance.Ghost);
        builder.AddComponentParameter(sequence + 2, "Size", ControlSize.Small);
        builder.AddComponentParameter(sequence + 3, "IconStart", icon);
        builder.AddComponentParameter(sequence + 4, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetState(target)));
        builder.AddComponentParameter(sequence + 5, "Title", title);
        builder.CloseComponent();
    }
}
