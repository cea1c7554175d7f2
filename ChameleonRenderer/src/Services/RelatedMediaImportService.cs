/*
 * Resolves mapped "RelatedImage" fields of one imported item to Lanverel library image ids and
 * appends a binding for each to the caller's list. Each source value is hashed into a key. The
 * code then looks for an existing image first in the per-run cache and then in the
 * ImportMediaMapping table, and it confirms each candidate id with an OData GetItem call before
 * reusing it. When no valid id exists, it fetches the bytes through the repository, checks that
 * they are an image, uploads them, and records the new id in both the cache and the table. Each
 * database save runs inside ChameleonDbWriteLock. A failure in one field skips only that field and
 * is written to the optional trace.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using ChameleonRenderer.Data;
using ChameleonRenderer.Models;
using Syridor.Chameleon.Shared.Models;
using Syridor.Chameleon.Shared.Repositories;
using Syridor.Chameleon.Shared.Utils;
using Syridor.Odata.Importers;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;

namespace ChameleonRenderer.Services;

/// <summary>
/// Uploads related images, read through the source platform's repository, into Lanverel library,
/// reusing <see cref="ImportMediaMapping"/> by SHA-256 key.
/// </summary>
public class RelatedMediaImportService
{
    private readonly IConfiguration _configuration;
    private readonly ApplicationDbContext _db;

    public RelatedMediaImportService(IConfiguration configuration, ApplicationDbContext db)
    {
        _configuration = configuration;
        _db = db;
    }

    /// <summary>
    /// The method returns without doing anything when there are no mappings, when the bindings list
    /// is null, or when mapping.SiteId is not a GUID.
    /// </summary>
    public async Task ApplyRelatedImageFieldsAsync(
        JArray? fieldMappings,
        string platformType,
        ChameleonMapping mapping,
        IBaseRepository repo,
        BaseODataImporter importer,
        BaseModel item,
        int chameleonMappingId,
        ConcurrentDictionary<string, Guid> runCache,
        List<RelatedImageBinding>? relatedImageBindings,
        ImportItemTrace? trace = null)
    {
        if (fieldMappings == null || fieldMappings.Count == 0 || relatedImageBindings == null)
            return;
        if (!Guid.TryParse(mapping.SiteId, out var siteId))
            return;

        var cfg = _configuration.GetSection("Chameleon:ImportHtmlImages");
        // Image import is on unless the setting is explicitly false.
        if (!cfg.GetValue("Enabled", true))
        {
            trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), "Skipped", "Chameleon:ImportHtmlImages:Enabled is false");
            return;
        }

        var contentTypeFullName = cfg["ImageContentTypeFullName"] ?? "Telerik.Lanverel.Libraries.Model.Image";
        var odataImagesSegment = cfg["ODataImagesSegment"] ?? "images";
        var defaultTaxonomyId = cfg["TaxonomyId"];
        // A missing or invalid GUID setting leaves the value as Guid.Empty.
        Guid.TryParse(defaultTaxonomyId, out var defaultTaxonomy);
        var defaultAlbumId = cfg["LibraryId"];
        var defaultFolderId = cfg["FolderId"];
        Guid.TryParse(defaultAlbumId, out var defaultLibraryId);
        Guid.TryParse(defaultFolderId, out var defaultLibraryFolderId);
        var connectorDefaultProvider = cfg["ProviderName"]?.Trim() ?? "";
        var culture = (mapping.Culture ?? "").Trim();

        foreach (var mapToken in fieldMappings)
        {
            if (mapToken == null)
                continue;
            var target = mapToken["Target"]?.ToString();
            var source = mapToken["Source"]?.ToString();
            var rawType = mapToken["TargetTypeName"]?.ToString() ?? "";
            if (string.IsNullOrWhiteSpace(target) || string.IsNullOrWhiteSpace(source))
                continue;

            string fieldType;
            try
            {
                // The method throws when the type name is empty or unknown, so those mappings are
                // skipped here.
                fieldType = ResolveImporterFieldType(rawType, repo, platformType);
            }
            catch
            {
                // Non-RelatedImage target types are imported by the normal repository/importer path.
                continue;
            }

            if (!string.Equals(fieldType, "RelatedImage", StringComparison.OrdinalIgnoreCase))
                continue;

            // The camelCase key wins when it is present, even if it is empty. In that case the
            // PascalCase key is not consulted.
            var libraryProviderName = mapToken["libraryProviderName"]?.ToString()?.Trim()
                                      ?? mapToken["LibraryProviderName"]?.ToString()?.Trim()
                                      ?? "";
            // The provider comes from the first non-empty of these: the mapping token, the
            // connector's ProviderName setting, then mapping.ProviderName.
            var effectiveLibraryProvider = !string.IsNullOrEmpty(libraryProviderName)
                ? libraryProviderName
                : (!string.IsNullOrEmpty(connectorDefaultProvider) ? connectorDefaultProvider : mapping.ProviderName ?? "");

            var librarySubalbumText = mapToken["libraryParentAlbumId"]?.ToString()
                                      ?? mapToken["LibraryParentAlbumId"]?.ToString();
            Guid.TryParse(librarySubalbumText, out var mappedParentAlbumId);
            Guid libraryId;
            Guid folderId;
            // With a per-field parent album, the library comes from config when it is set and the
            // album becomes the folder. Otherwise the album itself is the library. For example,
            // with config LibraryId L and field album A, the image goes to library L, folder A.
            // With no LibraryId, it goes to library A with no folder.
            if (mappedParentAlbumId != Guid.Empty)
            {
                if (defaultLibraryId == Guid.Empty)
                {
                    libraryId = mappedParentAlbumId;
                    folderId = Guid.Empty;
                }
                else
                {
                    libraryId = defaultLibraryId;
                    folderId = mappedParentAlbumId;
                }
            }
            else
            {
                libraryId = defaultLibraryId;
                folderId = defaultLibraryFolderId;
            }

            // The first item field whose Name or FieldName matches the source name, ignoring case,
            // supplies the value.
            var itemField = item.Fields?.FirstOrDefault(f =>
                string.Equals(f.Name, source, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(f.FieldName, source, StringComparison.OrdinalIgnoreCase));
            var sourceValue = itemField?.Value ?? "";
            if (string.IsNullOrWhiteSpace(sourceValue))
            {
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: skipped — empty source for \"{source}\"");
                continue;
            }

            var sourceKey = BuildSourceMediaKey(sourceValue);
            if (string.IsNullOrEmpty(sourceKey))
            {
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: skipped — could not build source key");
                continue;
            }

            // The run-cache key includes the target field, so the same image under two targets is
            // cached twice. The database row, however, is keyed only by mapping and source key.
            var cacheKey = $"{chameleonMappingId}|{target}|{sourceKey}";
            // Every cached id is checked against Lanverel first. A stale entry is dropped and
            // the lookup falls through to the saved mapping.
            if (runCache.TryGetValue(cacheKey, out var reused))
            {
                // GetItem returning null is treated as "image no longer exists".
                var existing = importer.GetItem(odataImagesSegment, reused, siteId, effectiveLibraryProvider, culture, "$select=Id");
                if (existing != null)
                {
                    relatedImageBindings.Add(MakeBinding(target, reused, effectiveLibraryProvider, odataImagesSegment));
                    trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: reused from this run cache → {reused:D}");
                    continue;
                }

                runCache.TryRemove(cacheKey, out _);
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: cached image not found in Lanverel, re-uploading…");
            }

            // This matches on mapping id and source key only, so a row saved for one target field
            // can be reused by another.
            var row = await _db.ImportMediaMappings.FirstOrDefaultAsync(x =>
                x.MappingId == chameleonMappingId && x.SourceMediaKey == sourceKey);
            if (row != null)
            {
                var existing = importer.GetItem(odataImagesSegment, row.LanverelImageId, siteId, effectiveLibraryProvider, culture, "$select=Id");
                if (existing != null)
                {
                    runCache[cacheKey] = row.LanverelImageId;
                    relatedImageBindings.Add(MakeBinding(target, row.LanverelImageId, effectiveLibraryProvider, odataImagesSegment));
                    trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: reused from saved media mapping → {row.LanverelImageId:D}");
                    continue;
                }

                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: saved media id no longer in Lanverel, re-uploading…");
                // The stale row is deleted and saved before the upload. The new row added
                // afterwards therefore never coexists with the old one.
                _db.ImportMediaMappings.Remove(row);
                using (await ChameleonDbWriteLock.EnterAsync().ConfigureAwait(false))
                    await _db.SaveChangesAsync().ConfigureAwait(false);
            }

            if (!repo.TryGetRelatedMediaBytesForImport(sourceValue, item, out var bytes, out var mime, out var fileStem, out _))
            {
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: skipped — could not resolve media bytes from source");
                continue;
            }

            if (!LooksLikeImage(mime, fileStem))
            {
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: skipped — not recognized as image ({mime ?? "unknown"})");
                continue;
            }

            var nameSlug = SlugifyStem(fileStem);
            // Taxonomy terms that do not already exist are not created. A null result means the
            // upload failed, and httpDetail carries the error.
            var uploaded = importer.TryUploadLibraryImageAndGetId(
                bytes, fileStem, mime, nameSlug, fileStem, odataImagesSegment, contentTypeFullName, siteId,
                effectiveLibraryProvider, culture,
                defaultTaxonomy, libraryId, folderId, autoCreateMissingTaxonomyTerms: false, out var httpDetail);

            if (uploaded == null)
            {
                // The error summary is cut to 600 characters for the trace.
                var failShort = ImportTraceFormat.ShortLanverelErrorSummary(httpDetail, 600);
                trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: upload failed — {failShort}", ImportTraceFormat.ItemLine(item), errorDetected: true);
                continue;
            }

            // The cache is filled only after a successful upload, so later items in the same run
            // skip both the database lookup and the upload.
            runCache[cacheKey] = uploaded.Value;
            relatedImageBindings.Add(MakeBinding(target, uploaded.Value, effectiveLibraryProvider, odataImagesSegment));
            trace?.AddStep(nameof(ApplyRelatedImageFieldsAsync), $"{target}: uploaded image → {uploaded.Value:D}", $"Source field \"{source}\", library provider \"{effectiveLibraryProvider}\"");

            _db.ImportMediaMappings.Add(new ImportMediaMapping
            {
                MappingId = chameleonMappingId,
                SourceMediaKey = sourceKey,
                LanverelImageId = uploaded.Value,
                CreatedUtc = DateTime.UtcNow
            });
            using (await ChameleonDbWriteLock.EnterAsync().ConfigureAwait(false))
                await _db.SaveChangesAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The segment is normalized: " /images/ " becomes "images", and a blank value becomes
    /// "images".
    /// </summary>
    private static RelatedImageBinding MakeBinding(string targetField, Guid imageId, string libraryProvider, string odataImagesSegment) =>
        new()
        {
            TargetFieldName = targetField ?? "",
            ImageId = imageId,
            ImageLibraryProvider = libraryProvider ?? "",
            ODataImagesSegment = string.IsNullOrWhiteSpace(odataImagesSegment) ? "images" : odataImagesSegment.Trim().Trim('/')
        };

    /// <summary>
    /// The repository's alias map takes precedence. A raw name is accepted as-is only if it is
    /// already one of the eight canonical importer types.
    /// </summary>
    private static string ResolveImporterFieldType(string rawTargetTypeName, IBaseRepository repo, string platformType)
    {
        if (string.IsNullOrWhiteSpace(rawTargetTypeName))
            throw new InvalidOperationException("Field mapping is missing TargetTypeName (Lanverel field type).");
        var canonical = repo.MapToCanonicalFieldType(rawTargetTypeName);
        if (!string.IsNullOrEmpty(canonical))
            return canonical;
        var t = rawTargetTypeName.Trim();
        if (IsKnownCanonicalImporterType(t))
            return t;
        throw new InvalidOperationException(
            $"Unknown field type \"{rawTargetTypeName}\" for source platform \"{platformType}\". Add an alias in {repo.GetType().Name}.FieldTypeAliases.");
    }

    /// <summary>
    /// This is a case-sensitive exact match after trimming, so "relatedimage" is not accepted here.
    /// </summary>
    private static bool IsKnownCanonicalImporterType(string t)
    {
        if (string.IsNullOrWhiteSpace(t))
            return false;
        var x = t.Trim();
        return x == "ShortText" || x == "LongText" || x == "Number" || x == "DateTime" || x == "YesNo"
               || x == "RelatedImage" || x == "RelatedDocument" || x == "RelatedVideo";
    }

    /// <summary>
    /// The key is 64 uppercase hex characters, taken from the SHA-256 of the trimmed UTF-8 value.
    /// Because of the trim, values that differ only in surrounding whitespace share a key.
    /// </summary>
    private static string BuildSourceMediaKey(string rawValue)
    {
        var t = (rawValue ?? "").Trim();
        if (t.Length == 0)
            return "";
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(t)));
    }

    /// <summary>
    /// A recognized file extension decides first. Otherwise the MIME type must start with "image/",
    /// ignoring case and surrounding spaces.
    /// </summary>
    private static bool LooksLikeImage(string? mime, string? fileStem)
    {
        var ext = Path.GetExtension(fileStem ?? "");
        if (!string.IsNullOrEmpty(ext))
        {
            var bare = ext.TrimStart('.');
            if (MediaExtensionRegistry.IsImage(bare))
                return true;
        }

        var mimeNorm = (mime ?? "").Trim().ToLowerInvariant();
        return mimeNorm.StartsWith("image/", StringComparison.Ordinal);
    }

    /// <summary>
    /// The stem is lowercased, each character invalid in a file name on the current OS is replaced
    /// with '-', and the result is cut to 80 characters. For example, "Cats/Dogs.PNG" becomes
    /// "cats-dogs.png". A blank stem becomes "image".
    /// </summary>
    private static string SlugifyStem(string? s)
    {
        if (string.IsNullOrWhiteSpace(s))
            return "image";
        var t = s.Trim().ToLowerInvariant();
        foreach (var c in Path.GetInvalidFileNameChars())
            t = t.Replace(c, '-');
        return t.Length > 80 ? t[..80] : t;
    }
}
