/*
 * Holds plain, mutable settings for treating one JSON array as items; the template name and both
 * lists start empty rather than null, while the id field starts null.
 */
using System;
using System.Collections.Generic;

namespace Syridor.Chameleon.CustomSources;

/// <summary>
/// Array-as-items metadata for a JSON array path.
/// </summary>
public sealed class CustomArrayAsItemsModeDetails
{
    public bool Marked { get; set; }

    public string? IdField { get; set; }

    public string ItemTemplateName { get; set; } = "";

    public List<string> DisplayNameFields { get; set; } = [];

    public List<string> CandidateFields { get; set; } = [];

    public bool HasObjectElements { get; set; }
}
