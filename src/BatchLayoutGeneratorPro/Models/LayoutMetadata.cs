using System.Text.Json;
using System.Text.Json.Serialization;

namespace BatchLayoutGeneratorPro.Models
{
    /// <summary>
    /// Lightweight record identifying which assembly and which page produced a generated layout.
    /// </summary>
    public class LayoutMetadata
    {
        /// <summary>
        /// Unique identifier of the assembly that generated this layout.
        /// </summary>
        [JsonPropertyName("assemblyId")]
        public string AssemblyId { get; set; } = string.Empty;

        /// <summary>
        /// Page number of this layout's source page within its assembly.
        /// </summary>
        [JsonPropertyName("pageNumber")]
        public int PageNumber { get; set; } = -1;

        /// <summary>
        /// Parameterless constructor for JSON deserialization.
        /// </summary>
        public LayoutMetadata() { }

        /// <summary>
        /// A null id is stored as empty rather than rejected. PageNumber is taken as given, with no
        /// range check.
        /// </summary>
        public LayoutMetadata(string assemblyId, int pageNumber)
        {
            AssemblyId = assemblyId ?? string.Empty;
            PageNumber = pageNumber;
        }

        /// <summary>
        /// Serializes this metadata to a minified JSON string.
        /// </summary>
        public string ToJson()
        {
            return JsonSerializer.Serialize(this, _jsonOptions);
        }

        /// <summary>
        /// Deserializes a metadata instance from JSON; null if the input is empty.
        /// </summary>
        public static LayoutMetadata? FromJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return null;

            // Blank input returns null, while malformed JSON throws JsonException.
            return JsonSerializer.Deserialize<LayoutMetadata>(json, _jsonOptions);
        }

        public override string ToString()
        {
            // The id is cut to 8 characters for display; ids shorter than that are shown whole.
            var shortId = AssemblyId.Length >= 8 ? AssemblyId.Substring(0, 8) : AssemblyId;
            return $"Assembly[{shortId}] / Page {PageNumber}";
        }

        /// <summary>
        /// JsonIgnoreCondition.Never writes every property, so both fields always appear in the
        /// output.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.Never
        };
    }
}
