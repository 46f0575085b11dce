/*
 * Describes a ribbon tab as an immutable tree of tab, panels and buttons, where a button may carry
 * dropdown child buttons. RibbonLayout.BuildTab assembles the fixed Layout Pro tab from four
 * panels. Each button targets either a command token or a URL, and its constructor rejects any
 * other combination. The Ribbon Style dropdown is generated from the IconTheme enum, with one
 * child per theme. Each child reuses the same command and passes the theme name as its argument.
 */
using System; using System.Collections.Generic; using System.Linq; using BatchLayoutGeneratorPro.Core.UI.Ribbon;
namespace App.Licensing;
/// <summary>Immutable command button or one of its configured dropdown child definitions.</summary>
public sealed class RibbonButtonDefinition
{
    /// <summary>
    /// Every field is readonly and assigned only in the constructor, so a definition never changes
    /// after construction; Url, CommandToken, DropDownItems, IconTheme and ResolvedToken may be
    /// null.
    /// </summary>
    private readonly string _id; private readonly string _label; private readonly IconKey _icon; private readonly string _toolTip; private readonly ToggleState _size; private readonly string _commandToken; private readonly string _url; private readonly string _commandArgument; private readonly IReadOnlyList<RibbonButtonDefinition> _dropDownItems; private readonly Nullable<IconTheme> _iconTheme; private readonly string _resolvedToken;

    public RibbonButtonDefinition(string id, string label, IconKey icon, string toolTip, ToggleState size, string commandToken, string url = null, string resolvedToken = null, string commandArgument = null, IReadOnlyList<RibbonButtonDefinition> dropDownItems = null, Nullable<IconTheme> iconTheme = null)
    {
        // The two blank tests are compared for equality, so this throws when both are blank or
        // both are set: commandToken "GR_Help" with a null url gives false against true and
        // passes, and the URL button in BuildTab passes the other way round.
        if (string.IsNullOrWhiteSpace(commandToken) == string.IsNullOrWhiteSpace(url))
        {
            throw new ArgumentException("Button '" + id + "' must define exactly one of commandToken or url.");
        }
        // A command argument needs a command to go with it, so a URL button that carries one is
        // rejected here.
        if (!string.IsNullOrWhiteSpace(commandArgument) && string.IsNullOrWhiteSpace(commandToken))
        {
            throw new ArgumentException("Button '" + id + "' has a commandArgument but no commandToken.");
        }
        _id = id;
        _label = label;
        _icon = icon;
        _toolTip = toolTip;
        _size = size;
        _commandToken = commandToken;
        _url = url;
        _commandArgument = commandArgument;
        _dropDownItems = dropDownItems;
        _iconTheme = iconTheme;
        // ResolvedToken falls back to commandToken, so it is null for a URL button unless
        // resolvedToken is passed, as BuildTab does for its URL button.
        _resolvedToken = resolvedToken ?? commandToken;
    }

    public string Id => _id;
    public string Label => _label;
    public IconKey Icon => _icon;
    public string ToolTip => _toolTip;
    public ToggleState Size => _size;
    public string CommandToken => _commandToken;
    public string Url => _url;
    public string CommandArgument => _commandArgument;
    public IReadOnlyList<RibbonButtonDefinition> DropDownItems => _dropDownItems;
    public Nullable<IconTheme> IconTheme => _iconTheme;
    public string ResolvedToken => _resolvedToken;
    /// <summary>
    /// Turns the two-line ribbon caption into one line, e.g. "Assembly\nManager" becomes "Assembly
    /// Manager".
    /// </summary>
    public string SingleLineLabel => Label.Replace("\n", " ");
}
/// <summary>Immutable panel definition. Order in the list defines ribbon left-to-right order.</summary>
public sealed class RibbonPanelDefinition
{
    private readonly string _id; private readonly string _label; private readonly IReadOnlyList<RibbonButtonDefinition> _buttons;

    /// <summary>
    /// Stores the id, label and button list reference as given, without copying or checking them.
    /// </summary>
    public RibbonPanelDefinition(string id, string label, IReadOnlyList<RibbonButtonDefinition> buttons)
    {
        _id = id;
        _label = label;
        _buttons = buttons;
    }

    public string Id => _id;
    public string Label => _label;
    public IReadOnlyList<RibbonButtonDefinition> Buttons => _buttons;
}
/// <summary>Immutable tab definition holding its panels in display order.</summary>
public sealed class RibbonTabDefinition
{
    private readonly string _id; private readonly string _label; private readonly IReadOnlyList<RibbonPanelDefinition> _panels;

    /// <summary>
    /// Like the panel, keeps the caller's list reference; BuildTab passes a new List on each call.
    /// </summary>
    public RibbonTabDefinition(string id, string label, IReadOnlyList<RibbonPanelDefinition> panels)
    {
        _id = id;
        _label = label;
        _panels = panels;
    }

    public string Id => _id;
    public string Label => _label;
    public IReadOnlyList<RibbonPanelDefinition> Panels => _panels;
}
/// <summary>Single source of truth for the Layout Pro tab shape.</summary>
public static class RibbonLayout
{
    /// <summary>
    /// TabId and every panel and button id in BuildTab share the GRLAYOUTPRO_ prefix; LinkedInUrl
    /// is the only URL target BuildTab uses.
    /// </summary>
    public const string TabId = "GRLAYOUTPRO_TAB"; public const string TabLabel = "Layout Pro"; public const string LinkedInUrl = "https://www.linkedin.com/in/example-profile/";

    /// <summary>
    /// Builds a new tree on every call, so callers never share instances; the panels enter the tab
    /// in the order Smart Blocks, Generation, Management, About &amp; Contact.
    /// </summary>
    public static RibbonTabDefinition BuildTab()
    {
        RibbonPanelDefinition smartBlocks = new RibbonPanelDefinition("GRLAYOUTPRO_PANEL_SMARTBLOCKS", "Smart Blocks", new RibbonButtonDefinition[]
        {
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_ASSEMBLIES", "Assembly\nManager", IconKey.Assemblies, "Define, edit, and delete layout assemblies stored in the drawing.", ToggleState.Off, "GR_Assemblies"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_INSERTASSEMBLY", "Insert\nAssembly", IconKey.InsertAssembly, "Insert an assembly's viewport Smart Blocks into Model Space.", ToggleState.Off, "GR_InsertAssembly"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_RENUMBER", "Spatial\nRenumber", IconKey.Renumber, "Renumber selected Smart Blocks by spatial order (left-to-right, top-to-bottom, or pick order).", ToggleState.Off, "GR_RenumberLayouts"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_PALETTE", "Role\nPalette", IconKey.Palette, "Open the modeless palette for assigning viewport roles to boundaries.", ToggleState.Off, "GR_Palette")
        });
        RibbonPanelDefinition generation = new RibbonPanelDefinition("GRLAYOUTPRO_PANEL_GENERATION", "Generation", new RibbonButtonDefinition[]
        {
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_GENERATE", "Generate\nLayouts", IconKey.Generate, "Batch-generate Paper Space layouts from the selected Smart Blocks.", ToggleState.Off, "GR_GenerateLayouts"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_SYNC", "Sync\nLayouts", IconKey.Sync, "Update existing layouts in place from their Smart Blocks (selection or Entire drawing).", ToggleState.Off, "GR_SyncLayouts")
        });
        // The theme items are built first because the Ribbon Style button takes them as its
        // dropDownItems.
        RibbonButtonDefinition[] styleItems = CreateRibbonStyleItems();
        RibbonPanelDefinition management = new RibbonPanelDefinition("GRLAYOUTPRO_PANEL_MANAGEMENT", "Management", new RibbonButtonDefinition[]
        {
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_LAYOUTMANAGER", "Layouts\nManager", IconKey.LayoutManager, "Bulk rename and reorder layout tabs in a modeless manager.", ToggleState.Off, "GR_LayoutManager"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_EXPORT", "Export\nLayouts", IconKey.Export, "Batch-export layouts to individual DWG files.", ToggleState.Off, "GR_EXPORTLAYOUT"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_SETTINGS", "Global\nSettings", IconKey.Settings, "Configure global styling: fonts, labels, frames, and hatching.", ToggleState.Off, "GR_Settings"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_RIBBONSTYLE", "Ribbon\nStyle", IconKey.RibbonStyle, "Choose the ribbon icon theme: FlatLine, Duotone, TwoTone, SolidGlyph, or Blueprint.  The typed GR_RibbonStyle command offers the same choices.", ToggleState.Off, "GR_RibbonStyle", dropDownItems: styleItems)
        });
        RibbonPanelDefinition about = new RibbonPanelDefinition("GRLAYOUTPRO_PANEL_ABOUT", "About & Contact", new RibbonButtonDefinition[]
        {
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_HELP", "Help", IconKey.Help, "Open the Layout Pro help in your browser — every command, the full workflow, and troubleshooting.", ToggleState.Off, "GR_Help"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_ABOUT", "About", IconKey.About, "Product information, version, and support contact.", ToggleState.Off, "GR_About"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_CHECKUPDATES", "Check for\nUpdates", IconKey.CheckUpdates, "Check online whether a newer version of Batch Layout Generator Pro is available.", ToggleState.Off, "GR_CheckUpdates"),
            new RibbonButtonDefinition("GRLAYOUTPRO_BTN_LINKEDIN", "LinkedIn", IconKey.LinkedIn, "Open the product LinkedIn page in your browser.", ToggleState.Off, null, LinkedInUrl, "LinkedIn")
        });
        List<RibbonPanelDefinition> panels = new List<RibbonPanelDefinition> { smartBlocks, generation, management, about };
        return new RibbonTabDefinition(TabId, TabLabel, panels);
    }

    private static RibbonButtonDefinition[] CreateRibbonStyleItems()
    {
        // Enum.GetValues returns the members sorted by underlying value, so the dropdown follows
        // that order, and a new IconTheme member gets a dropdown item with no change here.
        IconTheme[] themes = (IconTheme[])Enum.GetValues(typeof(IconTheme));
        RibbonButtonDefinition[] items = new RibbonButtonDefinition[themes.Length];
        for (int i = 0; i < themes.Length; i++)
        {
            IconTheme theme = themes[i];
            string name = IconThemeCatalog.GetThemeName(theme);
            // Each item reuses GR_RibbonStyle and differs only in its commandArgument (the theme
            // name) and iconTheme. The id takes the upper-cased name, e.g. "Duotone" gives
            // GRLAYOUTPRO_BTN_RIBBONSTYLE_DUOTONE. Every item uses IconKey.Generate and
            // ToggleState.On, where the top-level buttons use Off.
            items[i] = new RibbonButtonDefinition("GRLAYOUTPRO_BTN_RIBBONSTYLE_" + name.ToUpperInvariant(), name, IconKey.Generate, "Switch the ribbon icons to the " + name + " theme.", ToggleState.On, "GR_RibbonStyle", commandArgument: name, iconTheme: theme);
        }
        return items;
    }
}
