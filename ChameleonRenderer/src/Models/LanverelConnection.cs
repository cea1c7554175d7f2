namespace ChameleonRenderer.Models;

/// <summary>A stored target (Lanverel) site connection; the last online check is kept with it.</summary>
public class LanverelConnection
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Url { get; set; }
    public string? AccessKey { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ModifiedAt { get; set; }
    public DateTime? LastConnectionDate { get; set; }
    public string? RawSiteResponse { get; set; }
    public bool IsOffline { get; set; }
}
