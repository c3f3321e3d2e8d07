namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Colonne d'un tableau quadrillé : en-tête, contenu de la cellule, largeur en pourcentage et alignement à droite.
/// </summary>
public sealed record TemplateTableColumn(string Header, string Cell, int Percent, bool Right = false);
