using Syridor.Chameleon.Data.DynamicTypes;
using Syridor.Chameleon.Data.Models.FieldMapping;
using Syridor.Chameleon.Data.Models.ImportStep;

namespace Syridor.Chameleon.Data.Repositories
{
    /// <summary>
    /// Holds no state and the constructor does nothing; members are reached statically.
    /// </summary>
    public class ImportStepRepository
    {
        public ImportStepRepository()
        {

        }
    }
}
