namespace App.Licensing
{
    /// <summary>
    /// Width and Height are stored as given; no units or orientation are enforced.
    /// </summary>
    public sealed class PaperSize
    {
        public PaperSize(string name, double width, double height)
        {
            // A null name becomes empty, so Name is never null.
            Name = name ?? string.Empty;
            Width = width;
            Height = height;
        }

        public string Name { get; }

        public double Width { get; }

        public double Height { get; }
    }
}
