using Syridor.Chameleon.Shared.Models;
using System.Collections.Generic;

namespace Syridor.Chameleon.Shared.Repositories
{
    /// <summary>
    /// Contract for a content source that supplies items, templates, fields, media bytes and
    /// statistics.
    /// </summary>
    public interface IBaseRepository
    {
        void Init();

        List<BaseModel> AllItems {get;set;}

        List<BaseModel> GetTemplates();

        List<BaseModel> GetItems();

        List<BaseModel> GetFields();

        bool IsMediaItem(BaseModel item);

        byte[] GetMediaItemBlob(BaseModel item);

        StatsObject GetStatistics(string nodeId);

        void LoadItemFields(BaseModel baseModel);

        string ConnectionString {get;set;}

        /// <summary>Maps a repository-specific type-name/alias token (case-insensitive) to canonical vocabulary. Returns empty when not mapped.</summary>
        string MapToCanonicalFieldType(string incomingTypeName);

        /// <summary>Last-mile normalization hook on long text content.</summary>
        string ProcessLongText(string rawValue);

        /// <summary>Resolves relative paths to media bytes during import.</summary>
        bool TryGetMediaBytesForRelativeUrl(string relativeUrl, BaseModel contextItem, out byte[] bytes, out string mimeType, out string fileNameWithoutExtension, out string resolvedSourceUrl);

        /// <summary>Resolves a related-media value to source media item bytes during import.</summary>
        bool TryGetRelatedMediaBytesForImport(string rawValue, BaseModel contentItem, out byte[] bytes, out string mimeType, out string fileNameStem, out string resolvedSourceUrl);
    }
}
