namespace App.Licensing
{
    /// <summary>
    /// An annotation scale's name with its paper and drawing units, stored as given; no range is
    /// enforced.
    /// </summary>
    public sealed class PaperSize
    {
        public PaperSize(string name, double paperUnits, double drawingUnits)
        {
            // A null name becomes empty, so Name is never null.
            Name = name ?? string.Empty;
            PaperUnits = paperUnits;
            DrawingUnits = drawingUnits;
        }

        public string Name { get; }

        public double PaperUnits { get; }

        public double DrawingUnits { get; }
    }
}
