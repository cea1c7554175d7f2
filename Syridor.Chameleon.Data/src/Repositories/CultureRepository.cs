/*
 * Declares an empty internal repository with only a parameterless constructor.
 */
namespace Syridor.Chameleon.Data.Repositories
{
    internal class CultureRepository
    {
        public CultureRepository()
        {
        }
    }
}
