/*
 * Collects the steps of importing one item in call order; AddStep appends an immutable record, and
 * errorDetected marks a step that found an error.
 */
namespace ChameleonRenderer.Models;

/// <summary>The steps taken while importing one item.</summary>
public class ImportItemTrace
{
    public List<ImportItemTraceStep> Steps { get; } = new();

    public void AddStep(string source, string message, string? detail = null, bool errorDetected = false) =>
        Steps.Add(new ImportItemTraceStep(source, message, detail, errorDetected));
}

public record ImportItemTraceStep(string Source, string Message, string? Detail, bool ErrorDetected);
