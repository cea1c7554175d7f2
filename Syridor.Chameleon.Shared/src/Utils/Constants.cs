/*
 * Holds the site name "Default" as a shared read-only value.
 */
namespace Syridor.Chameleon.Shared.Utils;

public static class Constants
{
    public static readonly string DefaultSiteName = "Default";
}
