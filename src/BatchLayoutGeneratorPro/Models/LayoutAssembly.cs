using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchLayoutGeneratorPro.Models
{

    /// <summary>
    /// Represents the root aggregate for a batch layout generation job. 
    /// Encapsulates a DWT template reference and a complete collection of paginated 
    /// layout pages, each with their own viewport definitions.
    /// </summary>
    /// <remarks>
    /// This is the primary persistence unit. Serialize to JSON for storage or configuration export.
    /// </remarks>
    public class LayoutAssembly
    {
        /// <summary>
        /// Uniquely identifies this assembly across sessions and deserializations.
        /// Auto-generated on construction.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid AssemblyId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Human-friendly name for this assembly (e.g., "Emergency Exit Package").
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Extended documentation or purpose description.
        /// </summary>
        [JsonPropertyName("desc")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Absolute path to the .dwt template file.
        /// </summary>
        [JsonPropertyName("dwtPath")]
        public string DWTPath { get; set; } = string.Empty;

        /// <summary>
        /// Format template for auto-generated page names. 
        /// {0} = page number (1-indexed), {1} = assembly name, {2} = date.
        /// Example: "Site Plan - {0:D3}" yields "Site Plan - 001", "Site Plan - 002", etc.
        /// </summary>
        [JsonPropertyName("namingPattern")]
        public string PageNamingPattern { get; set; } = "{1}-{0:D3}";

        /// <summary>
        /// Ordered list of layout pages. Each page owns its viewport definitions.
        /// Empty list on construction.
        /// </summary>
        [JsonPropertyName("pages")]
        public List<LayoutPage> PageList { get; set; } = new();

        /// <summary>
        /// Timestamp when this assembly was first created (UTC).
        /// </summary>
        [JsonPropertyName("createdUtc")]
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Timestamp when the assembly structure was last modified (UTC).
        /// </summary>
        [JsonPropertyName("modifiedUtc")]
        public DateTime LastModifiedUtc { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// When batch generation last ran against this assembly (UTC).
        /// Null if never generated.
        /// </summary>
        [JsonPropertyName("lastGenUtc")]
        public DateTime? LastGeneratedUtc { get; set; }

        /// <summary>
        /// Indicates whether this assembly is active.
        /// </summary>
        [JsonPropertyName("active")]
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Indicates whether the referenced DWT file exists on disk at the moment of checking.
        /// </summary>
        [JsonIgnore]
        public bool IsDWTFilePresent =>
            !string.IsNullOrWhiteSpace(DWTPath) && File.Exists(DWTPath);

        /// <summary>
        /// Computed property: total viewport count across all pages.
        /// </summary>
        [JsonIgnore]
        public int TotalViewportCount =>
            PageList?.Sum(p => p.ViewportDataList?.Count ?? 0) ?? 0;

        /// <summary>
        /// Parameterless constructor for JSON deserialization; the property initializers still
        /// supply a fresh id, empty page list and current timestamps before any JSON values
        /// overwrite them.
        /// </summary>
        public LayoutAssembly() { }

        /// <summary>
        /// Constructs an assembly with required DWT reference and optional naming pattern.
        /// </summary>
        /// <param name="name">Display name (e.g., "Exit Package").</param>
        /// <param name="dwtPath">Absolute DWT path.</param>
        /// <param name="pageNamingPattern">Template for auto-generating page names.</param>
        /// <exception cref="ArgumentNullException">If name or dwtPath is null.</exception>
        public LayoutAssembly(
            string name,
            string dwtPath,
            string pageNamingPattern = "{1}-{0:D3}")
        {
            // Name and path are required and throw on null, but an empty string passes through
            // unchanged.
            Name = name ?? throw new ArgumentNullException(nameof(name));
            DWTPath = dwtPath ?? throw new ArgumentNullException(nameof(dwtPath));
            // A null pattern falls back to the default rather than throwing, so AddPage always has
            // a format string to work with.
            PageNamingPattern = pageNamingPattern ?? "{1}-{0:D3}";
        }

        /// <summary>
        /// Adds a new page to the end of PageList and sets its PageIndex.
        /// </summary>
        /// <param name="page">Page to add. Must not be null.</param>
        /// <exception cref="ArgumentNullException">If page is null.</exception>
        public void AddPage(LayoutPage page)
        {
            if (page == null)
                throw new ArgumentNullException(nameof(page));

            // The index is the count before insertion, so the first page gets 0 and the page
            // number shown is always index + 1.
            page.PageIndex = PageList.Count;

            // Auto-name if not already set
            if (string.IsNullOrWhiteSpace(page.PageName))
            {
                // The number passed here is Count + 1, the one-based position the page is about to
                // take. With the default "{1}-{0:D3}", the third page of "Exits" becomes
                // "Exits-003". A pattern with a placeholder above {2}, or with a malformed brace,
                // throws FormatException before the page is added.
                page.PageName = string.Format(
                    PageNamingPattern,
                    (PageList.Count + 1),
                    Name,
                    DateTime.Now.ToString("yyyyMMdd"));
            }

            // The page is added only after naming, so a format failure leaves PageList unchanged.
            PageList.Add(page);
            MarkModified();
        }

        /// <summary>
        /// Removes a page by Guid, updates indices of the remaining pages.
        /// </summary>
        /// <param name="pageId">GUID of the page to remove.</param>
        /// <returns>True if page was found and removed; false otherwise.</returns>
        public bool RemovePage(Guid pageId)
        {
            // RemoveAll drops every page with a matching id, so duplicates left behind by
            // hand-edited JSON all go in one call.
            var removedCount = PageList.RemoveAll(p => p.PageId == pageId);

            // Renumber remaining pages
            if (removedCount > 0)
            {
                // The renumbering closes the gap so PageIndex stays equal to list position. Stored
                // page names are not regenerated, so an auto-named "X-003" keeps its name after it
                // moves to index 1.
                for (int i = 0; i < PageList.Count; i++)
                {
                    PageList[i].PageIndex = i;
                }
                MarkModified();
                return true;
            }

            // An unknown id leaves the list and LastModifiedUtc untouched.
            return false;
        }

        /// <summary>
        /// Retrieves all viewports marked as "RepeatOnAllPages" (shared resources like scales, labels).
        /// </summary>
        /// <returns>Read-only list of repeating viewports, one per viewport id.</returns>
        public IReadOnlyList<ViewportData> GetRepeatableViewports()
        {
            // The same definition can sit on several pages, so grouping by ViewportDataId keeps
            // only the first one met in page order. Pages whose viewport list is null are skipped.
            return PageList
                .SelectMany(p => p.ViewportDataList ?? Enumerable.Empty<ViewportData>())
                .Where(v => v.RepeatOnAllPages)
                .GroupBy(v => v.ViewportDataId)
                .Select(g => g.First())
                .ToList()
                .AsReadOnly();
        }

        /// <summary>
        /// Updates LastModifiedUtc to current UTC time.
        /// </summary>
        public void MarkModified()
        {
            LastModifiedUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Records when batch generation completed, on the assembly and on every page.
        /// </summary>
        public void MarkGenerated()
        {
            // A single timestamp is captured so the assembly and every page carry the identical
            // instant.
            var now = DateTime.UtcNow;
            LastGeneratedUtc = now;

            foreach (var page in PageList)
            {
                page.LastGeneratedUtc = now;
            }
        }

        /// <summary>
        /// Serializes to minified JSON string (for storage or export).
        /// </summary>
        /// <returns>Minified JSON representation.</returns>
        public string ToJson()
        {
            // Computed members marked JsonIgnore are left out; only stored state is written.
            return JsonSerializer.Serialize(this, _jsonOptions);
        }

        /// <summary>
        /// Deserializes JSON string into a LayoutAssembly instance.
        /// </summary>
        /// <param name="json">Valid JSON string from ToJson().</param>
        /// <returns>Deserialized assembly, or null if json is empty.</returns>
        public static LayoutAssembly? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Malformed JSON throws JsonException here rather than returning null; only blank
            // input yields null.
            return JsonSerializer.Deserialize<LayoutAssembly>(json, _jsonOptions);
        }

        /// <summary>
        /// Serializes a list of assemblies to minified JSON.
        /// </summary>
        public static string SerializeCollection(List<LayoutAssembly> assemblies)
        {
            if (assemblies == null)
                throw new ArgumentNullException(nameof(assemblies));

            return JsonSerializer.Serialize(assemblies, _jsonOptions);
        }

        /// <summary>
        /// Deserializes a list of assemblies from JSON.
        /// </summary>
        public static List<LayoutAssembly> DeserializeCollection(string json)
        {
            // Blank input and a literal "null" both come back as an empty list, so callers never
            // get null.
            if (string.IsNullOrWhiteSpace(json))
                return new List<LayoutAssembly>();

            return JsonSerializer.Deserialize<List<LayoutAssembly>>(json, _jsonOptions)
                   ?? new List<LayoutAssembly>();
        }

        /// <summary>
        /// Returns a human-readable summary: status, name, page and viewport counts, and DWT file.
        /// </summary>
        public override string ToString()
        {
            var status = IsActive ? "Active" : "Inactive";
            var pageCount = PageList?.Count ?? 0;
            var viewportCount = TotalViewportCount;
            // File.Exists hits the disk on every call, so ToString can report MISSING for a path
            // that existed when the assembly was saved.
            var dwtInfo = IsDWTFilePresent ? Path.GetFileName(DWTPath) : $"MISSING: {DWTPath}";

            return $"[{status}] {Name} " +
                   $"({pageCount} page{(pageCount == 1 ? "" : "s")} / {viewportCount} viewport{(viewportCount == 1 ? "" : "s")}) – {dwtInfo}";
        }

        /// <summary>
        /// Shared JSON serializer options: minified, nulls written.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = false,  // Minified for storage efficiency
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };
    }
}
