using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Lanverel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Syridor.Chameleon.Shared.Repositories
{
    public abstract class BaseRepository : IBaseRepository
    {
        /// <summary>
        /// Static, so all repository instances share this one value.
        /// </summary>
        public static long LoadedInMs { get; set; } = 0;

        /// <summary>
        /// Case-insensitive mapping from a repository-specific type-name/alias token to a canonical
        /// type name. Empty by default.
        /// </summary>
        protected virtual IReadOnlyDictionary<string, string> FieldTypeAliases { get; } =
            new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

        /// <summary>
        /// Resolves an incoming type-name token (case-insensitive, whitespace-collapsed) to canonical
        /// vocabulary. Returns empty string for unmapped tokens.
        /// </summary>
        public virtual string MapToCanonicalFieldType(string incomingTypeName)
        {
            // Lanverel aliases are checked first and take precedence over any subclass
            // FieldTypeAliases entry for the same token.
            if (string.IsNullOrWhiteSpace(incomingTypeName))
            {
                return string.Empty;
            }

            var lanverelCanonical = LanverelImporterFieldTypeAliases.MapToCanonical(incomingTypeName);
            if (!string.IsNullOrEmpty(lanverelCanonical))
            {
                return lanverelCanonical;
            }

            // Collapses internal whitespace so "Short  text" looks up the same key as "Short
            // text".
            var trimmed = Regex.Replace(incomingTypeName.Trim(), @"\s+", " ");

            // An entry that maps to an empty string is treated as unmapped and falls through to
            // the loop below.
            if (FieldTypeAliases.TryGetValue(trimmed, out var mapped) && !string.IsNullOrEmpty(mapped))
            {
                return mapped;
            }

            // Loop fallback: tolerant of any future non-ordinal comparer customizations on FieldTypeAliases.
            foreach (var kvp in FieldTypeAliases)
            {
                if (string.Equals(kvp.Key, trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return kvp.Value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Source-specific normalization hook for long text values. Returns the raw value by default.
        /// </summary>
        public virtual string ProcessLongText(string rawValue)
        {
            return rawValue ?? string.Empty;
        }

        /// <summary>Returns false by default; repositories that resolve media override this.</summary>
        public virtual bool TryGetMediaBytesForRelativeUrl(
            string relativeUrl,
            BaseModel contextItem,
            out byte[] bytes,
            out string mimeType,
            out string fileNameWithoutExtension,
            out string resolvedSourceUrl)
        {
            bytes = null;
            mimeType = string.Empty;
            fileNameWithoutExtension = string.Empty;
            resolvedSourceUrl = string.Empty;
            return false;
        }

        /// <summary>
        /// Default returns false with every out value set, so callers can read them without further
        /// checks.
        /// </summary>
        public virtual bool TryGetRelatedMediaBytesForImport(
            string rawValue,
            BaseModel contentItem,
            out byte[] bytes,
            out string mimeType,
            out string fileNameStem,
            out string resolvedSourceUrl)
        {
            bytes = null;
            mimeType = string.Empty;
            fileNameStem = string.Empty;
            resolvedSourceUrl = string.Empty;
            return false;
        }

        public abstract List<BaseModel> AllItems { get; set; }
        public abstract void Init();
        public abstract List<BaseModel> GetTemplates();
        public abstract List<BaseModel> GetItems();
        public abstract List<BaseModel> GetFields();
        public abstract StatsObject GetStatistics(string nodeId);
        public abstract bool IsMediaItem(BaseModel item);
        public abstract byte[] GetMediaItemBlob(BaseModel item);
        public abstract void LoadItemFields(BaseModel baseModel);

        public abstract string ConnectionString { get; set; }
    }

    /// <summary>
    /// Counts and file-type tallies for one node; LastUpdated is set in UTC when the object is
    /// created.
    /// </summary>
    public class StatsObject
    {
        public int TotalItems { get; set; }
        public int DirectChildren { get; set; }
        public int TotalDescendants { get; set; }
        public int MaxDepth { get; set; }
        public Dictionary<string, int> ContentTypeCounts { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> FileTypeCounts { get; set; } = new Dictionary<string, int>();
        public DateTime LastUpdated { get; set; } = DateTime.UtcNow;
    }
}
