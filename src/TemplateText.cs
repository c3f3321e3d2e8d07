namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Texte d'un paragraphe et son aspect ; la taille est en points, 9 par défaut comme dans les styles.
/// </summary>
public sealed record TemplateText(string Text, bool Bold = false, bool Italic = false, int Size = 9, bool Right = false, string? Color = null);
