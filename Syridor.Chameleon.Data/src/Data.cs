namespace Syridor.Chameleon.Data
{
    /// <summary>
    /// The SQL command of an import step, as handed to the SQL importer.
    /// </summary>
    public class Data
    {
        public string SqlCommand { get; set; }
    }
}
