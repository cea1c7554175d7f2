/*
 * Checks how field-type labels coming from a target site become canonical importer types, and how
 * related-media fields get their display labels. A lookup tries the importer's alias table first,
 * then the repository's own alias dictionary, then a classifier that reads media hints in a fixed
 * precedence. The classifier's kind is turned into a canonical type and into a label that carries
 * at most one cardinality suffix. By position, the three booleans passed to the label helpers are
 * the image, video and document "multiple" flags, as the assertions below show.
 */
using Syridor.Chameleon.Shared.Lanverel;
using Syridor.Chameleon.Shared.Repositories;
using Xunit;
using Kind = Syridor.Chameleon.Shared.Lanverel.LanverelRelatedMediaFieldHelper.MediaKind;
using Media = Syridor.Chameleon.Shared.Lanverel.LanverelRelatedMediaFieldHelper;

namespace BackEnd.Tests
{
    public class FieldTypeRulesTests
    {
        /// <summary>
        /// Own aliases for the repository tests: Legacy Title maps to ShortText, Image is
        /// overridden by the importer's alias table, and Legacy Flag maps to an empty string, which
        /// counts as no mapping.
        /// </summary>
        private static MemoryRepository Repo() => new MemoryRepository
        {
            Aliases =
            {
                ["Legacy Title"] = "ShortText",
                ["Image"] = "ShortText",
                ["Legacy Flag"] = ""
            }
        };

        [Fact]
        public void TargetFieldTypesResolveToImporterTypesAndMediaLabels()
        {
            // Held as IBaseRepository so that the mapping is reached through the interface type.
            IBaseRepository repo = Repo();

            Assert.Equal("LongText", repo.MapToCanonicalFieldType("Rich text"));
            Assert.Equal("ShortText", repo.MapToCanonicalFieldType("Legacy Title"));
            // The (multiple images) suffix is dropped and Related media is read as a generic media
            // label, which resolves to an image.
            var media = repo.MapToCanonicalFieldType("Related media (multiple images)");
            Assert.Equal("RelatedImage", media);
            Assert.True(Media.IsRelatedMediaCanonicalType(media));
            // Only the first flag, the image flag, is set, so the generic RelatedMedia type is
            // labelled as an image with the multiple suffix.
            Assert.Equal("Related Image (multiple)",
                Media.ResolveDisplayLabel("RelatedMedia", "Related media", true, false, false));
        }

        [Fact]
        public void LanverelAliasesNormalizeLabelsAndFallBackToCanonicalTokensAndTheClassifier()
        {
            // Null and whitespace-only labels both give an empty string, not null.
            Assert.Equal("", LanverelImporterFieldTypeAliases.MapToCanonical(null));
            Assert.Equal("", LanverelImporterFieldTypeAliases.MapToCanonical("   "));
            // Case-insensitive, whitespace collapsed, cardinality suffix stripped.
            Assert.Equal("ShortText", LanverelImporterFieldTypeAliases.MapToCanonical("  short \t  TEXT "));
            // Traced: the suffix (Multiple Videos) is dropped, which leaves Video, and that maps
            // to RelatedVideo.
            Assert.Equal("RelatedVideo", LanverelImporterFieldTypeAliases.MapToCanonical("Video (Multiple Videos)"));
            // Canonical tokens written with spaces.
            Assert.Equal("DateTime", LanverelImporterFieldTypeAliases.MapToCanonical("Date Time"));
            Assert.Equal("YesNo", LanverelImporterFieldTypeAliases.MapToCanonical("Yes No"));
            // Last resort: the related-media classifier on CLR type names.
            Assert.Equal("RelatedDocument", LanverelImporterFieldTypeAliases.MapToCanonical("Telerik.Lanverel.Libraries.Model.Document"));
            Assert.Equal("RelatedImage", LanverelImporterFieldTypeAliases.MapToCanonical("RelatedImages"));
            // Unsupported.
            Assert.Equal("", LanverelImporterFieldTypeAliases.MapToCanonical("Gallery (multiple images)"));
            Assert.Equal("", LanverelImporterFieldTypeAliases.MapToCanonical("Address"));
        }

        [Fact]
        public void RepositoryMappingPutsLanverelAliasesFirstThenOwnAliases()
        {
            var repo = Repo();

            // The repository gives an empty string, not null, for null and blank input as well.
            Assert.Equal("", repo.MapToCanonicalFieldType(null));
            Assert.Equal("", repo.MapToCanonicalFieldType(" "));
            // Lanverel's "Image" wins over the repository's own "Image" entry.
            Assert.Equal("RelatedImage", repo.MapToCanonicalFieldType("Image"));
            // Own aliases: whitespace collapsed and case ignored even with a case-sensitive dictionary.
            Assert.Equal("ShortText", repo.MapToCanonicalFieldType("  Legacy    Title "));
            Assert.Equal("ShortText", repo.MapToCanonicalFieldType("legacy title"));
            // An empty mapping counts as unmapped; unknown tokens are unmapped.
            Assert.Equal("", repo.MapToCanonicalFieldType("Legacy Flag"));
            Assert.Equal("", repo.MapToCanonicalFieldType("Address"));
        }

        [Fact]
        public void ClassifyKindFollowsHintPrecedence()
        {
            // The image-library flag wins over every hint.
            Assert.Equal(Kind.Image, Media.ClassifyKind("Video", "Video", "Telerik.Lanverel.Libraries.Model.Video", null, true));
            // relatedDataType, then typeUIName, then typeName, then dbType.
            Assert.Equal(Kind.Document, Media.ClassifyKind("Image", "Video", "Telerik.Lanverel.Libraries.Model.Document", "Video"));
            // The third argument is null, so the second, Related Video, decides ahead of Image in
            // the first and Document in the fourth.
            Assert.Equal(Kind.Video, Media.ClassifyKind("Image", "Related Video", null, "Document"));
            // The second argument, Custom, gives no kind, so RelatedImages in the first wins over
            // Video in the fourth.
            Assert.Equal(Kind.Image, Media.ClassifyKind("RelatedImages", "Custom", null, "Video"));
            // Only the fourth argument names a kind, and a partial type path ending in Model.Video
            // is enough.
            Assert.Equal(Kind.Video, Media.ClassifyKind("Custom", "Custom", null, "Libraries.Model.Video"));
            // Suffixes are stripped and generic labels default to Image.
            Assert.Equal(Kind.Document, Media.ClassifyKind(null, "Related document (multiple files)"));
            Assert.Equal(Kind.Image, Media.ClassifyKind("Related data", null));
            // Non-media labels in every position give Kind.None, and that kind maps to an empty
            // canonical type.
            Assert.Equal(Kind.None, Media.ClassifyKind("Short text", "Short text"));
            Assert.Equal("", Media.GetCanonicalImportType(Kind.None));
            Assert.Equal("RelatedVideo", Media.GetCanonicalImportType(Kind.Video));
        }

        [Fact]
        public void DisplayLabelsUseTheKindsOwnFlagAndKeepOneSuffix()
        {
            // Each media kind reads its own "multiple" flag.
            Assert.Equal("Related Document", Media.GetDisplayLabel(Kind.Document, true, true, false));
            Assert.Equal("Related Document (multiple)", Media.GetDisplayLabel(Kind.Document, false, false, true));
            Assert.Equal("Related Video (multiple)", Media.GetDisplayLabel(Kind.Video, false, true, false));
            // An image reads only the first flag, which is false here.
            Assert.Equal("Related Image", Media.GetDisplayLabel(Kind.Image, false, true, true));
            Assert.Equal("", Media.GetDisplayLabel(Kind.None, true, true, true));
            // A canonical media type with an empty UI name still gets its media label, without a
            // suffix because the video flag is false.
            Assert.Equal("Related Video", Media.ResolveDisplayLabel("RelatedVideo", "", false, false, false));

            // Other fields keep their label: UI name first, "Unknown" placeholders skipped.
            Assert.Equal("Choices (multiple files)", Media.ResolveDisplayLabel("Choices", "Unknown", false, false, true));
            // The UI name already ends in (multiple files), so the suffix is not added a second
            // time.
            Assert.Equal("Short text (multiple files)",
                Media.ResolveDisplayLabel("Short text", "Short text (multiple files)", false, false, true));
            // For a non-media field with several flags set, the image flag is read first, and the
            // video flag only when the image flag is false.
            Assert.Equal("Tags (multiple images)", Media.ResolveDisplayLabel("x", "Tags", true, true, true));
            Assert.Equal("Tags (multiple videos)", Media.ResolveDisplayLabel("x", "Tags", false, true, true));
            // When both names are placeholders, the UI name (Unknown) is returned as written.
            Assert.Equal("(Unknown)", Media.ResolveDisplayLabel("Unknown", "(Unknown)", false, false, false));
            // A null name and a blank UI name with no flags fall back to the literal Unknown.
            Assert.Equal("Unknown", Media.ResolveDisplayLabel(null, " ", false, false, false));

            // Padding and case do not matter for the media check, and null gives false.
            Assert.True(Media.IsRelatedMediaCanonicalType(" relateddocument "));
            Assert.False(Media.IsRelatedMediaCanonicalType("ShortText"));
            Assert.False(Media.IsRelatedMediaCanonicalType(null));
        }
    }
}
