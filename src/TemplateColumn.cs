namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Colonne d'un bloc de colonnes : sa part de la largeur en pourcentage, ses lignes et son encadrement.
/// </summary>
public sealed record TemplateColumn(int Percent, IReadOnlyList<TemplateText> Lines, bool Boxed = false);
