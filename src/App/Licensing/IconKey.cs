/*
 * Declares an icon provider that returns an image for a key at a requested size under a theme,
 * together with the icon keys and a two-state toggle.
 */
using System.Windows.Media;

namespace App.Licensing
{
    public interface IIconProvider
    {
        BatchLayoutGeneratorPro.Core.UI.Ribbon.IconTheme Theme { get; }

        ImageSource GetIcon(IconKey key, int size);
    }

    public enum IconKey
    {
        Variant0,
        Variant1,
        Variant2,
        Variant3,
        Variant4,
        Variant5,
        Variant6,
        Variant7,
        Variant8,
        Variant9,
        Variant10,
        Variant11,
        Variant12,
        Variant13,
        Assemblies,
        InsertAssembly,
        Renumber,
        Palette,
        Generate,
        Sync,
        LayoutManager,
        Export,
        Settings,
        RibbonStyle,
        Help,
        About,
        CheckUpdates,
        LinkedIn,
        /// <summary>
        /// The aliases from here on reuse earlier members' values. For example, CopySource equals
        /// Assemblies, so the two cannot be told apart by value or used as separate switch cases.
        /// </summary>
        CopySource = Assemblies,
        StopMap = InsertAssembly,
        ResetSettings = Renumber,
        Batch = Palette,
        Preview = Generate,
        History = Sync,
        Clearance = LayoutManager,
        Lineweight = Export,
        Theme = Settings,
        Updates = CheckUpdates,
        Feedback = RibbonStyle,
    }

    public enum ToggleState
    {
        Off,
        On,
        /// <summary>
        /// Large has the same value as Off.
        /// </summary>
        Large = Off,
    }
}
