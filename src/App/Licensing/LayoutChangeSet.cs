using System.Collections.Generic;

namespace App.Licensing
{
    /// <summary>
    /// A position and offset together with lists of layout names and orders.
    /// </summary>
    public sealed class LayoutChangeSet
    {
        /// <summary>
        /// Position and Offset are plain integers, and no range is enforced.
        /// </summary>
        public int Position { get; set; }

        public int Offset { get; set; }

        public List<string> Names { get; } = new List<string>();

        public List<string> Orders { get; } = new List<string>();
    }
}
