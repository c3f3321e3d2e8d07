/*
 * Builds a Word document with the Open XML SDK from a list of body elements collected by fluent
 * calls, then packages it on demand. Page geometry (width, height, margin, all in twips) can only
 * be changed while the body is still empty, because every table width is computed from the content
 * width at the moment the table is added. ToArray clones the collected elements into a fresh
 * package with a styles part, a footer part and one section, so it can be called more than once.
 * Save writes those same bytes to disk.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Mitenia.Sdk.Reporting.Templates;

/// <summary>
/// Bâtit un modèle Word (.docx) à la main avec Open XML. Un modèle sans thème, sans paramètres de
/// document ni numérotation : tout l'aspect vit dans les styles et dans le corps.
/// </summary>
public sealed class TemplateDocumentBuilder
{
    private const uint PageShort = 11906;  // 210 mm
    private const uint PageLong = 16838;   // 297 mm
    /// <summary>
    /// About 15 mm expressed in twips, the same as the default marginMm of Page.
    /// </summary>
    private const uint DefaultMargin = 850;
    /// <summary>
    /// Twips per millimetre: 1440 twips per inch divided by 25.4 mm.
    /// </summary>
    private const double TwipsPerMm = 56.6929;
    private const string BorderColor = "A6A6A6";
    private const string HeaderFill = "D9E2F3";

    /// <summary>
    /// Elements are only appended here and are cloned in ToArray, so the builder stays reusable
    /// after a save.
    /// </summary>
    private readonly List<OpenXmlElement> _body = [];
    private TemplateText[] _footer = [];
    private uint _pageWidth = PageShort;
    private uint _pageHeight = PageLong;
    private uint _margin = DefaultMargin;

    /// <summary>
    /// Printable width in twips. For A4 portrait with the default margin this is 11906 - 2 * 850 =
    /// 10206.
    /// </summary>
    private int ContentWidth => (int)_pageWidth - 2 * (int)_margin;

    /// <summary>
    /// Page en A4 paysage, appelé en première position sur le constructeur.
    /// </summary>
    public TemplateDocumentBuilder Landscape()
    {
        // Guarded because tables added earlier would keep widths computed for the old page.
        EnsureEmpty(nameof(Landscape));
        (_pageWidth, _pageHeight) = (PageLong, PageShort);
        return this;
    }

    /// <summary>
    /// Dimensions de page personnalisées, en millimètres — format étiquette, achat carté, etc. L'orientation
    /// se déduit du rapport hauteur/largeur ; à appeler en première position sur le constructeur.
    /// </summary>
    public TemplateDocumentBuilder Page(double widthMm, double heightMm, double marginMm = 15)
    {
        // The same guard as Landscape: the page must be set before any content exists.
        EnsureEmpty(nameof(Page));
        // Each margin is counted twice because it applies to both sides. For example, 100 x 50 mm
        // with a 15 mm margin passes, while a 20 mm width with a 10 mm margin is rejected.
        if (widthMm <= 0 || heightMm <= 0 || marginMm < 0 || marginMm * 2 >= widthMm || marginMm * 2 >= heightMm)
            throw new ArgumentOutOfRangeException(nameof(widthMm), "The page and its margins must leave some room for the content.");

        (_pageWidth, _pageHeight, _margin) = (
            (uint)Math.Round(widthMm * TwipsPerMm),
            (uint)Math.Round(heightMm * TwipsPerMm),
            (uint)Math.Round(marginMm * TwipsPerMm));
        // 100 x 50 mm becomes 5669 x 2835 twips with an 850-twip margin. Since the width exceeds
        // the height, ToArray marks the section as landscape.
        return this;
    }

    private void EnsureEmpty(string method)
    {
        if (_body.Count > 0)
            throw new InvalidOperationException($"{method}() must be called before anything is added to the template.");
    }

    public TemplateDocumentBuilder Paragraph(TemplateText text, int spaceAfter = 4)
    {
        // spaceAfter is in points and becomes twips inside CreateParagraph.
        _body.Add(CreateParagraph(text, spaceAfter));
        return this;
    }

    public TemplateDocumentBuilder Title(string text, string color = "1F3864", bool right = false) =>
        Paragraph(new TemplateText(text, Bold: true, Size: 16, Right: right, Color: color), spaceAfter: 6);

    /// <summary>
    /// Ligne d'espacement vide : on fixe la hauteur de la ligne pour creuser l'écart voulu.
    /// </summary>
    public TemplateDocumentBuilder Space(int points = 6)
    {
        // Points are converted to twips for an exact line height, with a floor of 1 pt. So 0 or a
        // negative value still gives a 20-twip line.
        var height = Math.Max(points, 1) * 20;
        // A non-breaking space gives the run content, so the line keeps its height. Its font size
        // is in half-points, clamped to 2..72: points = 6 gives 12 half-points and a 120-twip
        // line.
        _body.Add(new Paragraph(new ParagraphProperties(new SpacingBetweenLines
        {
            Before = "0",
            After = "0",
            Line = height.ToString(),
            LineRule = LineSpacingRuleValues.Exact,
        }), new Run(new RunProperties(new FontSize { Val = Math.Clamp(points * 2, 2, 72).ToString() }), new Text("\u00A0"))));
        return this;
    }

    /// <summary>
    /// Bloc de colonnes pleine largeur : un tableau sans bordures qui découpe la zone de contenu en autant
    /// de cellules que de colonnes, chacune pouvant être encadrée.
    /// </summary>
    public TemplateDocumentBuilder Columns(params TemplateColumn[] columns)
    {
        // borders: false leaves the table without outer or inner lines, so only boxed cells show a
        // frame.
        var table = CreateTable(columns.Select(c => c.Percent), borders: false, alignRight: false, rowBorders: true);
        var row = new TableRow();
        foreach (var column in columns)
        {
            var cell = CreateCell(Width(column.Percent), column.Lines.Select(l => CreateParagraph(l, spaceAfter: 1)));
            if (column.Boxed)
                cell.TableCellProperties!.Append(new TableCellBorders(
                    Border<TopBorder>(), Border<LeftBorder>(), Border<BottomBorder>(), Border<RightBorder>()));
            // Narrower side padding (100 twips) is set per cell, on top of the table-wide cell
            // margins from CreateTable.
            cell.TableCellProperties!.Append(new TableCellMargin(
                new LeftMargin { Width = "100", Type = TableWidthUnitValues.Dxa },
                new RightMargin { Width = "100", Type = TableWidthUnitValues.Dxa }));
            row.Append(cell);
        }
        table.Append(row);
        _body.Add(table);
        return this;
    }

    /// <summary>
    /// Tableau quadrillé avec une ligne d'en-tête ombrée suivie d'une ligne de données.
    /// </summary>
    public TemplateDocumentBuilder Table(params TemplateTableColumn[] columns) => AddTable(true, columns);

    /// <summary>
    /// Tableau sans traits horizontaux entre les lignes ; seule la ligne d'en-tête est soulignée.
    /// </summary>
    public TemplateDocumentBuilder TableWithoutRowLines(params TemplateTableColumn[] columns) => AddTable(false, columns);

    private TemplateDocumentBuilder AddTable(bool rowBorders, TemplateTableColumn[] columns)
    {
        // Column percentages must sum to at most 100, or the table becomes wider than the content
        // area.
        var table = CreateTable(columns.Select(c => c.Percent), borders: true, rowBorders: rowBorders);

        // TableHeader makes Word repeat this row at the top of each page the table spans.
        var header = new TableRow(new TableRowProperties(new TableHeader()));
        foreach (var column in columns)
        {
            var cell = CreateCell(Width(column.Percent), [CreateParagraph(
                new TemplateText(column.Header, Bold: true, Size: 9, Right: column.Right), spaceAfter: 0)]);

            // Sans traits entre les lignes, l'en-tête garde un trait sous chacune de ses cellules.
            if (!rowBorders)
                cell.TableCellProperties!.Append(new TableCellBorders(Border<BottomBorder>()));

            // Shading is appended after any bottom border, so the cell properties stay in schema
            // order.
            cell.TableCellProperties!.Append(new Shading { Val = ShadingPatternValues.Clear, Fill = HeaderFill, Color = "auto" });
            header.Append(cell);
        }

        // There is a single data row, and CantSplit stops it from breaking across pages.
        var content = new TableRow(new TableRowProperties(new CantSplit()));
        foreach (var column in columns)
            content.Append(CreateCell(Width(column.Percent), [CreateParagraph(
                new TemplateText(column.Cell, Size: 9, Right: column.Right), spaceAfter: 0)]));

        table.Append(header, content);
        _body.Add(table);
        return this;
    }

    /// <summary>
    /// Ligne(s) de totaux — le libellé prend 55 % de la largeur du tableau, la valeur est calée à droite.
    /// </summary>
    public TemplateDocumentBuilder Totals(int percent, params TemplateTotal[] rows)
    {
        // Integer division keeps the two parts summing exactly to percent. For percent = 40, the
        // label gets 22 and the value gets 18.
        var label = percent * 55 / 100;
        // Right-aligned so the totals block sits under the right edge of a full-width table above
        // it.
        var table = CreateTable([label, percent - label], borders: true, alignRight: true, rowBorders: true);
        foreach (var row in rows)
            table.Append(new TableRow(
                CreateCell(Width(label), [CreateParagraph(row.Label, spaceAfter: 0)]),
                CreateCell(Width(percent - label), [CreateParagraph(row.Value with { Right = true }, spaceAfter: 0)])));
        _body.Add(table);
        return this;
    }

    public TemplateDocumentBuilder Footer(params TemplateText[] lines)
    {
        // Only the last call counts. The page-number line is added in CreateFooter regardless of
        // these lines.
        _footer = lines;
        return this;
    }

    public void Save(string path)
    {
        // Creates the parent folder first. The full path resolves a relative name against the
        // current directory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllBytes(path, ToArray());
    }

    public byte[] ToArray()
    {
        using var stream = new MemoryStream();
        // The package is disposed before stream.ToArray is read, so all parts are flushed into the
        // stream.
        using (var document = WordprocessingDocument.Create(stream, WordprocessingDocumentType.Document))
        {
            var main = document.AddMainDocumentPart();
            AddStyles(main);

            // The part is created first so that its relationship id exists for the FooterReference
            // below.
            var footerPart = main.AddNewPart<FooterPart>();
            footerPart.Footer = CreateFooter();

            // Deep clones let the same elements go into several documents without reparenting the
            // builder's own copies.
            var body = new Body(_body.Select(e => e.CloneNode(true)));
            // Section properties must be the last child of the body, so they are appended after
            // the content.
            body.Append(
                new SectionProperties(
                    new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(footerPart) },
                    _pageWidth <= _pageHeight
                        ? new PageSize { Width = _pageWidth, Height = _pageHeight }
                        : new PageSize { Width = _pageWidth, Height = _pageHeight, Orient = PageOrientationValues.Landscape },
                    new PageMargin { Top = (int)_margin, Bottom = (int)_margin, Left = _margin, Right = _margin,
                        Header = Math.Min(425u, _margin), Footer = Math.Min(425u, _margin), Gutter = 0u }));
            main.Document = new Document(body);
        }
        return stream.ToArray();
    }

    private Footer CreateFooter()
    {
        // Footer lines are capped at 8 pt. Smaller requested sizes are kept.
        var footer = new Footer(_footer.Select(l => CreateParagraph(l with { Size = Math.Min(l.Size, 8) }, spaceAfter: 0)));
        // A right-aligned line reading "Page N / M", built from PAGE and NUMPAGES fields between
        // plain 8 pt runs.
        var pageNumber = new Paragraph(
            new ParagraphProperties(new Justification { Val = JustificationValues.Right }),
            Text("Page "));
        pageNumber.Append(Field("PAGE"));
        pageNumber.Append(Text(" / "));
        pageNumber.Append(Field("NUMPAGES"));
        footer.Append(pageNumber);
        return footer;
    }

    /// <summary>
    /// Police par défaut des styles — aucun n'est spécifié dans les documents générés, ils héritent donc
    /// tous de la même fonte, déclarée une fois pour toutes dans les styles du modèle.
    /// </summary>
    private static void AddStyles(MainDocumentPart main)
    {
        var part = main.AddNewPart<StyleDefinitionsPart>();
        // Document defaults: Arial for every script, 18 half-points (9 pt), French proofing
        // language, no space after paragraphs and single line spacing (240 with Auto). Paragraphs
        // built here override only what they set.
        part.Styles = new Styles(new DocDefaults(
            new RunPropertiesDefault(new RunPropertiesBaseStyle(
                new RunFonts { Ascii = "Arial", HighAnsi = "Arial", ComplexScript = "Arial", EastAsia = "Arial" },
                new FontSize { Val = "18" },
                new Languages { Val = "fr-FR" })),
            new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                new SpacingBetweenLines { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }))));
    }

    private static Paragraph CreateParagraph(TemplateText text, int spaceAfter)
    {
        // Points are multiplied by 20 to get twips. spaceAfter = 4 gives 80.
        var properties = new ParagraphProperties(new SpacingBetweenLines { After = (spaceAfter * 20).ToString() });
        if (text.Right)
            properties.Append(new Justification { Val = JustificationValues.Right });

        var runProperties = new RunProperties();
        if (text.Bold) runProperties.Append(new Bold());
        if (text.Italic) runProperties.Append(new Italic());
        if (text.Color is not null) runProperties.Append(new Color { Val = text.Color });
        // Size is in points and FontSize expects half-points. Size 9 becomes "18", the same as the
        // style default.
        runProperties.Append(new FontSize { Val = (text.Size * 2).ToString() });

        // Preserve keeps leading and trailing spaces, which Word would otherwise drop.
        return new Paragraph(properties, new Run(runProperties, new Text(text.Text) { Space = SpaceProcessingModeValues.Preserve }));
    }

    /// <summary>
    /// Integer twips, rounded down. On A4 portrait, 50 % of 10206 gives 5103.
    /// </summary>
    private int Width(int percent) => ContentWidth * percent / 100;

    private Table CreateTable(IEnumerable<int> percents, bool borders, bool alignRight = false, bool rowBorders = true)
    {
        // The same widths feed the table width, the grid columns and, through callers, each cell
        // width.
        var widths = percents.Select(Width).ToList();
        var properties = new TableProperties(
            new TableWidth { Width = widths.Sum().ToString(), Type = TableWidthUnitValues.Dxa });

        if (alignRight)
            properties.Append(new TableJustification { Val = TableRowAlignmentValues.Right });

        // When rowBorders is false, the inside horizontal line is set to Nil explicitly rather
        // than omitted.
        if (borders)
            properties.Append(new TableBorders(
                Border<TopBorder>(), Border<LeftBorder>(), Border<BottomBorder>(), Border<RightBorder>(),
                rowBorders ? Border<InsideHorizontalBorder>() : new InsideHorizontalBorder { Val = BorderValues.Nil },
                Border<InsideVerticalBorder>()));

        // Fixed layout makes Word keep the grid widths instead of resizing columns to fit their
        // content.
        properties.Append(new TableLayout { Type = TableLayoutValues.Fixed },
            new TableCellMarginDefault(
                new TopMargin { Width = "30", Type = TableWidthUnitValues.Dxa },
                new TableCellLeftMargin { Width = 80, Type = TableWidthValues.Dxa },
                new BottomMargin { Width = "30", Type = TableWidthUnitValues.Dxa },
                new TableCellRightMargin { Width = 80, Type = TableWidthValues.Dxa }));

        // One grid column per percentage. Callers must add cells in the same number and order.
        return new Table(properties, new TableGrid(widths.Select(w => new GridColumn { Width = w.ToString() })));
    }

    private static TableCell CreateCell(int width, IEnumerable<Paragraph> paragraphs)
    {
        var cell = new TableCell(new TableCellProperties(
            new TableCellWidth { Width = width.ToString(), Type = TableWidthUnitValues.Dxa }));
        cell.Append(paragraphs);
        // A table cell must hold at least one paragraph, so an empty column still gets one.
        if (!cell.Elements<Paragraph>().Any())
            cell.Append(new Paragraph());
        return cell;
    }

    /// <summary>
    /// The SDK counts border size in eighths of a point, so 4 gives a half-point single line in
    /// BorderColor.
    /// </summary>
    private static T Border<T>() where T : BorderType, new() => new()
    {
        Val = BorderValues.Single,
        Size = 4,
        Space = 0,
        Color = BorderColor,
    };

    /// <summary>
    /// 16 half-points (8 pt), matching the footer size cap.
    /// </summary>
    internal static Run Text(string text) => new(
        new RunProperties(new FontSize { Val = "16" }),
        new Text(text) { Space = SpaceProcessingModeValues.Preserve });

    /// <summary>
    /// A complex field spread over runs in the order begin, instruction, separate, result, end.
    /// Word needs this exact sequence to recognise the field.
    /// </summary>
    internal static IEnumerable<Run> Field(string code) =>
    [
        new Run(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.Begin }),
        new Run(new RunProperties(new FontSize { Val = "16" }), new FieldCode($" {code} ") { Space = SpaceProcessingModeValues.Preserve }),
        new Run(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.Separate }),
        new Run(new RunProperties(new FontSize { Val = "16" }), new Text("1")),
        new Run(new RunProperties(new FontSize { Val = "16" }), new FieldChar { FieldCharType = FieldCharValues.End }),
    ];
}
