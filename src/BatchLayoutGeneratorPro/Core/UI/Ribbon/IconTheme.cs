namespace BatchLayoutGeneratorPro.Core.UI.Ribbon
{
    /// <summary>
    /// Ribbon icon themes.
    /// </summary>
    public enum IconTheme
    {
        /// <summary>
        /// NextTheme cycles by integer value, so members must stay numbered 0 to n-1 without gaps.
        /// </summary>
        FlatLine = 0,

        Duotone = 1,

        TwoTone = 2,

        SolidGlyph = 3,

        Blueprint = 4
    }
}
