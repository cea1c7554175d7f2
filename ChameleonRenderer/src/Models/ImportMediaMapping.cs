namespace ChameleonRenderer.Models;

/// <summary>A source media value (by SHA-256 key) already uploaded to the Lanverel library for a mapping.</summary>
public class ImportMediaMapping
{
    public int Id { get; set; }
    public int MappingId { get; set; }
    public string SourceMediaKey { get; set; } = "";
    public Guid LanverelImageId { get; set; }
    public DateTime CreatedUtc { get; set; }
}

/// <summary>An uploaded image to set on a target related-image field.</summary>
public class RelatedImageBinding
{
    public string TargetFieldName { get; set; } = "";
    public Guid ImageId { get; set; }
    public string ImageLibraryProvider { get; set; } = "";
    public string ODataImagesSegment { get; set; } = "images";
}
