/*
 * Media categories, with Unknown as the zero default.
 */
using Syridor.Chameleon.Shared.Models;

namespace Syridor.Chameleon.Shared.Utils
{
    public enum MediaCategory
    {
        Unknown = 0,
        Image,
        Video,
        Document
    }
}
