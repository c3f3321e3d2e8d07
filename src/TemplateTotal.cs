namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Ligne de totaux : un libellé et sa valeur, calée à droite.
/// </summary>
public sealed record TemplateTotal(TemplateText Label, TemplateText Value);
