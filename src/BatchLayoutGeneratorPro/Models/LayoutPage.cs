using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchLayoutGeneratorPro.Models
{
    /// <summary>
    /// Represents one page within a layout assembly. Each page corresponds to a paper/plot layout 
    /// in AutoCAD and owns its own collection of configured viewports.
    /// </summary>
    /// <remarks>
    /// Append to <see cref="LayoutAssembly.PageList"/> to include in batch generation. 
    /// Viewport definitions are per-page; some viewports (e.g., scale bars) may be 
    /// flagged as "repeat on all pages" by their <see cref="ViewportData.RepeatOnAllPages"/> property.
    /// </remarks>
    public class LayoutPage
    {
        /// <summary>
        /// Uniquely identifies this page across sessions and deserializations.
        /// Auto-generated on construction.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid PageId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Zero-based index of this page within the containing <see cref="LayoutAssembly"/>.
        /// </summary>
        [JsonPropertyName("index")]
        public int PageIndex { get; set; }

        /// <summary>
        /// One-based page number for human-readable display (derived from <see cref="PageIndex"/>).
        /// </summary>
        [JsonIgnore]
        public int PageNumber => PageIndex + 1;

        /// <summary>
        /// Display name for this page; becomes the layout tab name in AutoCAD.
        /// E.g., "A1", "ELEVATION - FLOOR 1".
        /// </summary>
        [JsonPropertyName("name")]
        public string PageName { get; set; } = string.Empty;

        /// <summary>
        /// Optional descriptive text for this page (e.g., project notes, versions).
        /// </summary>
        [JsonPropertyName("desc")]
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Name of the AutoCAD layout (tab) to clone when generating this page's layout.
        /// </summary>
        [JsonPropertyName("srcLayout")]
        public string SourceLayoutName { get; set; } = string.Empty;

        /// <summary>
        /// Ordered list of viewport configurations for this page. Empty on construction.
        /// </summary>
        [JsonPropertyName("viewports")]
        public List<ViewportData> ViewportDataList { get; set; } = new();

        /// <summary>
        /// Handle (hex string) of the AutoCAD layout created by the last batch generation run.
        /// Empty until after first generation.
        /// </summary>
        [JsonPropertyName("layoutHandle")]
        public string GeneratedLayoutHandle { get; set; } = string.Empty;

        /// <summary>
        /// Timestamp when batch generation last completed for this page (UTC).
        /// Null if never generated.
        /// </summary>
        [JsonPropertyName("lastGenUtc")]
        public DateTime? LastGeneratedUtc { get; set; }

        /// <summary>
        /// Used by JSON deserialization; PageIndex stays 0 until the owning assembly sets it.
        /// </summary>
        public LayoutPage() { }

        /// <summary>
        /// Constructs a new page with required parameters.
        /// </summary>
        /// <param name="pageName">Name assigned to the AutoCAD layout tab.</param>
        /// <param name="pageIndex">Zero-based position within the parent assembly.</param>
        /// <param name="sourceLayoutName">Name of the AutoCAD layout to clone.</param>
        /// <exception cref="ArgumentNullException">If pageName is null.</exception>
        public LayoutPage(string pageName, int pageIndex, string sourceLayoutName = "")
        {
            // The page name must not be null, but the index is not range-checked against any
            // assembly.
            PageName = pageName ?? throw new ArgumentNullException(nameof(pageName));
            PageIndex = pageIndex;
            // A null source layout becomes empty, the same value as "no layout chosen".
            SourceLayoutName = sourceLayoutName ?? string.Empty;
        }

        /// <summary>
        /// Adds a viewport configuration to this page, preventing duplicates.
        /// </summary>
        /// <param name="viewportData">Viewport data to attach. Must not be null and not already registered by key.</param>
        /// <exception cref="ArgumentNullException">If viewportData is null.</exception>
        /// <exception cref="InvalidOperationException">If a viewport with matching ModelBoundaryHandle and Role already exists.</exception>
        public void AddViewport(ViewportData viewportData)
        {
            // The duplicate check below reads ModelBoundaryHandle, so null input is rejected
            // first.
            if (viewportData == null)
                throw new ArgumentNullException(nameof(viewportData));

            // Prevent duplicate registration by handle + role composite key
            if (ViewportDataList.Any(v =>
                v.ModelBoundaryHandle == viewportData.ModelBoundaryHandle &&
                v.Role == viewportData.Role))
            {
                // The key is the handle and role together. The same boundary can therefore appear
                // once as Plan and once as Detail, but not twice as Plan. The comparison is
                // ordinal and case-sensitive, so "24f7" and "24F7" count as different handles.
                throw new InvalidOperationException(
                    $"A viewport with handle '{viewportData.ModelBoundaryHandle}' " +
                    $"and role '{viewportData.Role}' is already registered on " +
                    $"page '{PageName}'.");
            }

            ViewportDataList.Add(viewportData);
        }

        /// <summary>
        /// Removes all viewports matching the specified ModelBoundaryHandle from this page.
        /// </summary>
        /// <param name="modelBoundaryHandle">Handle to search for (exact match).</param>
        /// <returns>Number of viewports removed.</returns>
        public int RemoveViewportsByHandle(string modelBoundaryHandle)
        {
            // This removes every role registered on the handle, not just one entry.
            return ViewportDataList.RemoveAll(v =>
                v.ModelBoundaryHandle == modelBoundaryHandle);
        }

        /// <summary>
        /// Retrieves all viewports on this page with the specified role.
        /// </summary>
        /// <param name="role">Role to filter by (Plan, Profile, Detail, Custom and so on).</param>
        /// <returns>Filtered viewports matching the role.</returns>
        public IEnumerable<ViewportData> GetViewportsByRole(ViewportRole role)
        {
            // The filter is deferred, so changes to the list made before enumeration show up in
            // the result.
            return ViewportDataList.Where(v => v.Role == role);
        }

        /// <summary>
        /// Serializes this page to a minified JSON string.
        /// </summary>
        /// <returns>Minified JSON representation.</returns>
        public string ToJson()
        {
            return JsonSerializer.Serialize(this, _jsonOptions);
        }

        /// <summary>
        /// Deserializes a page from JSON, returning null if input is empty.
        /// </summary>
        /// <param name="json">Valid JSON string from ToJson().</param>
        /// <returns>Deserialized page, or null if json is empty.</returns>
        public static LayoutPage? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Blank input returns null, while malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<LayoutPage>(json, _jsonOptions);
        }

        /// <summary>
        /// Returns a human-readable summary of this page: index, name, and viewport count.
        /// </summary>
        public override string ToString()
        {
            // This guards against a null list left by JSON that set "viewports" to null.
            var viewportCount = ViewportDataList?.Count ?? 0;
            return $"{PageIndex}: {PageName} ({viewportCount} viewport{(viewportCount == 1 ? "" : "s")})";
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
