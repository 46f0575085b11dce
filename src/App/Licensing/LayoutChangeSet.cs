using System.Collections.Generic;

namespace App.Licensing
{
    /// <summary>
    /// The sheet and synced viewport counts of a generate or sync run, with the names of the
    /// layouts it produced and the warnings it reported.
    /// </summary>
    public sealed class LayoutChangeSet
    {
        /// <summary>
        /// SheetCount and ViewportCount are plain integers, and no range is enforced.
        /// </summary>
        public int SheetCount { get; set; }

        public int ViewportCount { get; set; }

        public List<string> Names { get; } = new List<string>();

        public List<string> Warnings { get; } = new List<string>();
    }
}
