namespace Syridor.Odata.Importers.Models
{
    /// <summary>
    /// A workflow stage of an import step; the step only carries the list.
    /// </summary>
    public class WorkflowStage
    {
    }
}
