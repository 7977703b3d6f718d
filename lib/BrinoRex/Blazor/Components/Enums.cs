/*
 * Defines the option enums that the Blazor components take as parameters, covering typography,
 * appearance, sizes, alignment, layout and input kinds. Several enums hold synonyms for one
 * meaning, such as Small and Sm, which SxCss and SxTypography map to the same output.
 */
namespace BrinoRex.Blazor.Components;

public enum TypographyVariant
{
    /// <summary>
    /// SxTypography turns H1, Heading1, DisplayMedium, PageTitle and TitleLarge into h1, and any
    /// variant it does not list, such as Body or Caption, into p.
    /// </summary>
    Body, Body1, Body1Strong, Body2, BodyLarge, BodyMedium, BodyStrong, Caption, Caption1, Small,
    DisplayMedium, H1, H2, H3, H4, H5, H6, Heading1, Heading3, PageTitle, SectionTitle,
    Subtitle, Subtitle1, Subtitle2, Title1, Title2, Title3, TitleLarge
}

public enum ButtonAppearance
{
    Neutral, Primary, Secondary, SecondaryOutline, Tertiary, Subtle, Transparent, Ghost, Outline, Outlined, Solid, Text, Danger
}

public enum BadgeAppearance
{
    Neutral, Brand, Accent, DarkBrand, LightBrand, Filled, Ghost, Outline, Outlined, Tint, Info, Informative,
    Success, Warning, Danger, PaletteGreenSubtle, PaletteRedSubtle, PaletteYellowSubtle
}

public enum ControlSize
{
    /// <summary>
    /// In SxCss.Space, None gives 0 and every size from Large up, Lg included, gives the large
    /// spacing.
    /// </summary>
    None, Tiny, ExtraSmall, XSmall, Small, Sm, Medium, Md, Large, Lg, ExtraLarge, XXLarge
}

public enum IconSize
{
    Size, Sm, Small, Large, XLarge, ExtraLarge, XXLarge, Size16, Size24, Size32, Size48
}

public enum SxIconSize
{
    Sm, Md, Lg
}

public enum MessageIntent
{
    Info, Success, Warning, Error
}

public enum StackOrientation
{
    Vertical, Horizontal
}

public enum HorizontalAlignment
{
    Start, Center, End, Stretch
}

public enum VerticalAlignment
{
    /// <summary>
    /// SxCss.Align reads alignment by name, so Top and Start both give flex-start and Stretch gives
    /// stretch.
    /// </summary>
    Top, Start, Center, Bottom, End, Stretch
}

public enum TooltipPosition
{
    Top, Bottom, Start, End
}

public enum NavMenuExpanderPosition
{
    Top, Start
}

public enum TreeIndentMode
{
    Indented, Flat
}

/// <summary>
/// Where a navigation menu link opens: in this app, a new tab, or as a full page load of the host app.
/// </summary>
public enum SxNavMenuNavigationTarget
{
    Self, NewTab, HostApp, Admin
}

public enum ToastAppearance
{
    Info, Success, Warning, Error
}

public enum DataGridSizing
{
    Auto, FillContainer
}

public enum DataGridRowSize
{
    Small, Medium, Large
}

public enum CommandBarLayoutMode
{
    Overflow, Wrap
}

public enum SxAlertSeverity
{
    Info, Success, Warning, Error
}

public enum SxCardVariant
{
    Filled, Outlined
}

public enum FormFieldVariant
{
    Filled, Outlined
}

public enum TextFieldVariant
{
    Filled, Outlined, Text
}

public enum InputType
{
    Text, Email, Password, Number, Url
}

public enum LabelPosition
{
    Start, End
}

public enum SpacingSize
{
    Small, Medium, Large
}

public enum WidthType
{
    Sm, Md, Lg
}

public enum SxColor
{
    Default, Primary, Secondary, Success, Warning, Error
}

public enum Alignment
{
    Start, Center, End
}

public enum Direction
{
    Row, Column
}

public enum Margin
{
    None, Dense, Normal
}

public enum StackAlign
{
    Start, Center, End, Stretch
}
