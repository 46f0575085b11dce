/*
 * Holds the text, label, viewport line, master line, hatch and ribbon-theme settings as a
 * System.Text.Json model whose keys are fixed by JsonPropertyName attributes. The property
 * initializers supply the defaults, and these remain for any key missing from the JSON. The ribbon
 * theme is stored as a string and exposed as an IconTheme through a non-serialized property. Clone
 * produces a detached copy.
 */
using System.Text.Json.Serialization; using App.Licensing; using BatchLayoutGeneratorPro.Core.UI.Ribbon;
namespace BatchLayoutGeneratorPro.Models;
public sealed class GlobalSettings
{
    [JsonPropertyName("fontName")] public string FontName { get; set; } = "Arial";
    [JsonPropertyName("textHeight")] public double TextHeight { get; set; } = 3.5;
    [JsonPropertyName("textColor")] public short TextColor { get; set; } = 4;
    [JsonPropertyName("isBold")] public bool IsBold { get; set; }
    [JsonPropertyName("isItalic")] public bool IsItalic { get; set; }
    [JsonPropertyName("showRole")] public bool ShowRole { get; set; } = true;
    [JsonPropertyName("showPageNumber")] public bool ShowPageNumber { get; set; } = true;
    [JsonPropertyName("showAssemblyName")] public bool ShowAssemblyName { get; set; }
    [JsonPropertyName("showPageName")] public bool ShowPageName { get; set; } = true;
    [JsonPropertyName("showScale")] public bool ShowScale { get; set; } = true;
    [JsonPropertyName("showRepeatTag")] public bool ShowRepeatTag { get; set; }
    [JsonPropertyName("showHatchTag")] public bool ShowHatchTag { get; set; }
    [JsonPropertyName("vpColor")] public short VpColor { get; set; } = 4;
    [JsonPropertyName("vpLineWeight")] public int VpLineWeight { get; set; } = -1;
    [JsonPropertyName("vpLineType")] public string VpLineType { get; set; } = "Continuous";
    [JsonPropertyName("vpLineTypeScale")] public double VpLineTypeScale { get; set; } = 1d;
    [JsonPropertyName("masterColor")] public short MasterColor { get; set; } = 3;
    [JsonPropertyName("masterLineWeight")] public int MasterLineWeight { get; set; } = -1;
    [JsonPropertyName("masterLineType")] public string MasterLineType { get; set; } = "DASHED";
    [JsonPropertyName("masterLineTypeScale")] public double MasterLineTypeScale { get; set; } = 1d;
    [JsonPropertyName("hatchPattern")] public string HatchPattern { get; set; } = "SOLID";
    [JsonPropertyName("hatchColor")] public short HatchColor { get; set; } = 8;
    [JsonPropertyName("hatchPatternScale")] public double HatchPatternScale { get; set; } = 1d;
    /// <summary>
    /// HatchTransparency is a byte, so only values from 0 to 255 can be read into it from JSON.
    /// </summary>
    [JsonPropertyName("hatchTransparency")] public byte HatchTransparency { get; set; } = 70;
    /// <summary>
    /// The theme is persisted as a name rather than as the enum number, so the stored JSON does not
    /// depend on IconTheme's numeric values.
    /// </summary>
    [JsonPropertyName("ribbonIconTheme")] public string RibbonIconThemeName { get; set; } = "TwoTone";

    /// <summary>Resolves the persisted icon-theme name defensively: an unrecognised or blank value falls back to TwoTone.</summary>
    [JsonIgnore]
    public IconTheme IconTheme
    {
        get
        {
            // TryParseTheme decides which names are accepted; a rejected name, such as one
            // hand-edited into the JSON, yields TwoTone instead of an exception and leaves
            // RibbonIconThemeName unchanged.
            if (!IconThemeCatalog.TryParseTheme(RibbonIconThemeName, out IconTheme theme))
            {
                return IconTheme.TwoTone;
            }
            return theme;
        }
        // The setter stores GetThemeName's text, so the theme reaches JSON only through
        // RibbonIconThemeName.
        set { RibbonIconThemeName = IconThemeCatalog.GetThemeName(value); }
    }

    /// <summary>
    /// Copies all 25 persisted properties; each is a value type or a string, so the copy shares no
    /// mutable state with the source. A property added to the class must also be added here, or
    /// clones will carry its default.
    /// </summary>
    public GlobalSettings Clone() { return new GlobalSettings { FontName = FontName, TextHeight = TextHeight, TextColor = TextColor, IsBold = IsBold, IsItalic = IsItalic, ShowRole = ShowRole, ShowPageNumber = ShowPageNumber, ShowAssemblyName = ShowAssemblyName, ShowPageName = ShowPageName, ShowScale = ShowScale, ShowRepeatTag = ShowRepeatTag, ShowHatchTag = ShowHatchTag, VpColor = VpColor, VpLineWeight = VpLineWeight, VpLineType = VpLineType, VpLineTypeScale = VpLineTypeScale, MasterColor = MasterColor, MasterLineWeight = MasterLineWeight, MasterLineType = MasterLineType, MasterLineTypeScale = MasterLineTypeScale, HatchPattern = HatchPattern, HatchColor = HatchColor, HatchPatternScale = HatchPatternScale, HatchTransparency = HatchTransparency, RibbonIconThemeName = RibbonIconThemeName }; }
}
