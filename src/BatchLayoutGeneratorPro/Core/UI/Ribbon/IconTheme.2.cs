namespace BatchLayoutGeneratorPro.Core.UI.Ribbon
{
    /// <summary>
    /// Numbers are explicit; keep them stable if the theme is persisted.
    /// </summary>
    public enum IconTheme
    {
        FlatLine = 0,
        Duotone = 1,
        TwoTone = 2,
        SolidGlyph = 3,
        Blueprint = 4
    }
}
