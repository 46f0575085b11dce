using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchLayoutGeneratorPro.Models
{
    /// <summary>
    /// Represents a single viewport configuration for batch layout generation.
    /// Encapsulates handles to model geometry, clipping boundaries, target page metadata,
    /// and default rendering options that travel with each generated viewport.
    /// </summary>
    public class ViewportData
    {
        /// <summary>
        /// Uniquely identifies this configuration instance. Auto-generated on construction.
        /// </summary>
        [JsonPropertyName("id")]
        public Guid ViewportDataId { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Semantic role (see <see cref="ViewportRole"/>). 
        /// </summary>
        [JsonPropertyName("role")]
        public ViewportRole Role { get; set; }

        /// <summary>
        /// Handle (hex string) of the boundary marking the model space extent.
        /// E.g., "24F7".
        /// </summary>
        [JsonPropertyName("boundaryHandle")]
        public string ModelBoundaryHandle { get; set; } = string.Empty;

        /// <summary>
        /// Handle (hex string) of the boundary used for viewport clipping.
        /// Empty when no clip boundary is set.
        /// </summary>
        [JsonPropertyName("clipHandle")]
        public string ClipBoundaryHandle { get; set; } = string.Empty;

        /// <summary>
        /// Custom display label for viewport role when Role == Custom. 
        /// </summary>
        [JsonPropertyName("customLabel")]
        public string CustomRoleLabel { get; set; } = string.Empty;

        /// <summary>
        /// Indicates whether this viewport definition should be applied to every page in the assembly.
        /// Ideal for shared resources like scale bars or company labels.
        /// </summary>
        [JsonPropertyName("repeat")]
        public bool RepeatOnAllPages { get; set; }

        /// <summary>
        /// Id of the assembly this viewport belongs to.
        /// </summary>
        [JsonPropertyName("assemblyId")]
        public string AssemblyId { get; set; } = string.Empty;

        /// <summary>Display name of the owning assembly.</summary>
        [JsonPropertyName("asmName")]
        public string AssemblyName { get; set; } = string.Empty;

        /// <summary>Display name of the page this viewport belongs to.</summary>
        [JsonPropertyName("pgName")]
        public string PageName { get; set; } = string.Empty;

        /// <summary>Page number of the page this viewport belongs to.</summary>
        [JsonPropertyName("pageNumber")]
        public int PageNumber { get; set; } = -1;

        /// <summary>
        /// If true, display a hatch overlay for this viewport.
        /// </summary>
        [JsonPropertyName("hatch")]
        public bool ShowHatching { get; set; }

        /// <summary>
        /// If true, show the label of this viewport.
        /// </summary>
        [JsonPropertyName("showLbl")]
        public bool ShowLabel { get; set; } = true;

        /// <summary>
        /// Custom scale factor for the viewport.
        /// </summary>
        [JsonPropertyName("scale")]
        public double CustomScale { get; set; }

        /// <summary>
        /// Model-space X-coordinate for the viewport target point (view center).
        /// </summary>
        [JsonPropertyName("vcx")]
        public double ViewCenterX { get; set; }

        /// <summary>
        /// Model-space Y-coordinate for the viewport target point (view center).
        /// Paired with <see cref="ViewCenterX"/>.
        /// </summary>
        [JsonPropertyName("vcy")]
        public double ViewCenterY { get; set; }

        /// <summary>
        /// Flags the viewport as non-rectangular (clipped to a freehand boundary).
        /// </summary>
        [JsonPropertyName("nonRect")]
        public bool IsNonRectangular { get; set; }

        /// <summary>
        /// Template tag associated with this viewport.
        /// </summary>
        [JsonPropertyName("templateTag")]
        public string AssemblyViewportTag { get; set; } = string.Empty;

        /// <summary>
        /// Handle of the AutoCAD <c>Viewport</c> created by the last batch generation run.
        /// Empty until after first generation.
        /// </summary>
        [JsonPropertyName("vpHandle")]
        public string MappedViewportHandle { get; set; } = string.Empty;

        /// <summary>
        /// Optional user notes or documentation about this viewport's purpose (e.g., "Emergency exits only").
        /// </summary>
        [JsonPropertyName("notes")]
        public string Notes { get; set; } = string.Empty;

        /// <summary>
        /// Parameterless constructor for JSON deserialization and object initialization.
        /// </summary>
        public ViewportData() { }

        /// <summary>
        /// Convenience constructor for quick instantiation with handle, role, and repeat flag.
        /// </summary>
        /// <param name="modelBoundaryHandle">Hex handle of the boundary entity.</param>
        /// <param name="role">Viewport role enum value.</param>
        /// <param name="repeatOnAllPages">False by default; set to true to propagate across all pages.</param>
        public ViewportData(string modelBoundaryHandle, ViewportRole role, bool repeatOnAllPages = false)
        {
            // A null handle throws, but an empty handle is accepted.
            ModelBoundaryHandle = modelBoundaryHandle ?? throw new ArgumentNullException(nameof(modelBoundaryHandle));
            Role = role;
            RepeatOnAllPages = repeatOnAllPages;
        }

        /// <summary>
        /// Serializes this instance to a minified JSON string.
        /// </summary>
        /// <returns>Minified JSON representation.</returns>
        public string ToJson()
        {
            return JsonSerializer.Serialize(this, _jsonOptions);
        }

        /// <summary>
        /// Deserializes a ViewportData instance from JSON, returning null if input is empty.
        /// </summary>
        /// <param name="json">Valid JSON string from ToJson().</param>
        /// <returns>Deserialized instance, or null if json is empty.</returns>
        public static ViewportData? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Blank input returns null, while malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<ViewportData>(json, _jsonOptions);
        }

        /// <summary>
        /// Returns a human-readable summary: page, role, boundary handle, scale, and repeat flag.
        /// </summary>
        public override string ToString()
        {
            // The custom label appears only for the Custom role and is ignored for every other
            // role.
            var roleName = Role == ViewportRole.Custom
                ? $"Custom({CustomRoleLabel})"
                : Role.ToString();
            // CustomScale is formatted with the current culture, so 0.5 prints as "0,5" on
            // comma-decimal systems.
            return $"Pg{PageNumber} · {roleName}[{ModelBoundaryHandle}]@{CustomScale}" +
                   (RepeatOnAllPages ? " [REPEAT]" : string.Empty);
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
