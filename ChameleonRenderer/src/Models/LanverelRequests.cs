/*
 * Request bodies for testing a Lanverel connection, clearing its caches and exporting it to Excel.
 */
namespace ChameleonRenderer.Models;

public class TestLanverelConnectionRequest
{
    public string? Url { get; set; }
    public string? AccessKey { get; set; }
}

public class InvalidateLanverelCachesRequest
{
    public int ConnectionId { get; set; }
}

public class ExportToExcelRequest
{
    public int ConnectionId { get; set; }
}
