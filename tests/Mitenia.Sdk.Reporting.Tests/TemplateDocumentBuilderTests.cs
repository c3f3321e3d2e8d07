/*
 * Checks the Open XML output of TemplateDocumentBuilder by serialising each builder with ToArray,
 * reopening the bytes read-only and inspecting the body, section and footer elements. The expected
 * sizes are in the units Word stores, so each number comes from a conversion. Twips are 1/20 of a
 * point and font sizes are half-points. The tests also cover saving to disk, repeated
 * serialisation, schema validation, and the exceptions for a misordered or impossible page setup.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Wordprocessing;
using Mitenia.Sdk.Reporting.Templates;

namespace Mitenia.Sdk.Reporting.Tests;

public sealed class TemplateDocumentBuilderTests
{
    /// <summary>
    /// Reopens bytes from ToArray read-only and returns the main part, which holds the body and the
    /// footer relationships.
    /// </summary>
    private static MainDocumentPart Open(byte[] bytes) =>
        WordprocessingDocument.Open(new MemoryStream(bytes), false).MainDocumentPart!;

    /// <summary>
    /// Each call serialises the builder afresh, so Output can compare two independent
    /// serialisations.
    /// </summary>
    private static Body Body(TemplateDocumentBuilder builder) => Open(builder.ToArray()).Document!.Body!;

    /// <summary>
    /// A 70/30 layout with the amount right-aligned, shared by Tables and Output.
    /// </summary>
    private static TemplateTableColumn[] Columns() =>
        [new("Article", "{{Label}}", 70), new("Montant", "{{Amount}}", 30, Right: true)];

    [Fact]
    public void PageSetup()
    {
        static (PageSize Size, PageMargin Margin) Section(TemplateDocumentBuilder builder)
        {
            // The section properties are read as a direct child of the body.
            var section = Body(builder).GetFirstChild<SectionProperties>()!;
            return (section.GetFirstChild<PageSize>()!, section.GetFirstChild<PageMargin>()!);
        }

        var (a4, margin) = Section(new TemplateDocumentBuilder());
        // The default page is A4 in twips: 210 mm rounds to 11906 and 297 mm to 16838, at
        // 1440/25.4 twips per mm.
        Assert.Equal((11906u, 16838u), (a4.Width!.Value, a4.Height!.Value));
        // A portrait page carries no orientation attribute at all.
        Assert.Null(a4.Orient);
        // The default margin of 850 twips is about 15 mm.
        Assert.Equal((850, 850u), (margin.Top!.Value, margin.Left!.Value));

        var (landscape, _) = Section(new TemplateDocumentBuilder().Landscape());
        Assert.Equal((16838u, 11906u), (landscape.Width!.Value, landscape.Height!.Value));
        Assert.Equal(PageOrientationValues.Landscape, landscape.Orient!.Value);

        var (label, labelMargin) = Section(new TemplateDocumentBuilder().Page(100, 62, 5));
        // Page(100, 62, 5) matches millimetres: 100 mm gives 5669.3, rounded to 5669, and 62 mm
        // gives 3514.96, rounded to 3515.
        Assert.Equal((5669u, 3515u), (label.Width!.Value, label.Height!.Value));
        // The page is wider than it is tall, so landscape is set without calling Landscape.
        Assert.Equal(PageOrientationValues.Landscape, label.Orient!.Value);
        // The margin of 5 mm gives 283 twips, and it applies to the bottom, the right and the
        // footer distance too.
        Assert.Equal((283, 283u, 283u), (labelMargin.Bottom!.Value, labelMargin.Right!.Value, labelMargin.Footer!.Value));

        // A page taller than it is wide leaves Orient unset.
        Assert.Null(Section(new TemplateDocumentBuilder().Page(62, 100)).Size.Orient);
    }

    [Fact]
    public void Text()
    {
        var paragraphs = Body(new TemplateDocumentBuilder()
            .Paragraph(new TemplateText("a", Bold: true, Italic: true, Size: 11, Right: true, Color: "FF0000"), spaceAfter: 3)
            .Title("b")
            .Space(10)).Elements<Paragraph>().ToList();

        var run = paragraphs[0].GetFirstChild<Run>()!.RunProperties!;
        Assert.NotNull(run.Bold);
        Assert.NotNull(run.Italic);
        // Size 11 is written as "22" because FontSize counts half-points.
        Assert.Equal(("FF0000", "22"), (run.Color!.Val!.Value, run.FontSize!.Val!.Value));
        Assert.Equal(JustificationValues.Right, paragraphs[0].ParagraphProperties!.Justification!.Val!.Value);
        // spaceAfter of 3 points becomes 60 twips.
        Assert.Equal("60", paragraphs[0].ParagraphProperties!.SpacingBetweenLines!.After!.Value);

        var title = paragraphs[1].GetFirstChild<Run>()!.RunProperties!;
        Assert.NotNull(title.Bold);
        // A title is bold, coloured 1F3864 and 16 points (32 half-points).
        Assert.Equal(("1F3864", "32"), (title.Color!.Val!.Value, title.FontSize!.Val!.Value));

        var space = paragraphs[2].ParagraphProperties!.SpacingBetweenLines!;
        // Space(10) gives an empty paragraph with an exact line of 200 twips, and its run font is
        // 20 half-points, so the gap is exactly 10 points.
        Assert.Equal(("200", LineSpacingRuleValues.Exact), (space.Line!.Value, space.LineRule!.Value));
        Assert.Equal("20", paragraphs[2].GetFirstChild<Run>()!.RunProperties!.FontSize!.Val!.Value);
    }

    [Fact]
    public void ColumnsBlock()
    {
        var table = Body(new TemplateDocumentBuilder().Columns(
            new TemplateColumn(30, [new TemplateText("a")]),
            new TemplateColumn(60, [new TemplateText("b")], Boxed: true),
            new TemplateColumn(10, []))).GetFirstChild<Table>()!;

        // The column block has no table borders; only a boxed column draws a frame.
        Assert.Null(table.GetFirstChild<TableProperties>()!.TableBorders);
        var cells = table.Descendants<TableCell>().ToList();
        // The text width is 11906 − 2 × 850 = 10206 twips. So 30%, 60% and 10% give 3061.8, 6123.6
        // and 1020.6, kept as 3061, 6123 and 1020.
        Assert.Equal(["3061", "6123", "1020"], cells.Select(c => c.TableCellProperties!.TableCellWidth!.Width!.Value));
        Assert.Equal([false, true, false], cells.Select(c => c.TableCellProperties!.TableCellBorders is not null));
        // A column with no lines still ends in a paragraph, as a Word table cell must.
        Assert.IsType<Paragraph>(cells[2].LastChild);
    }

    [Fact]
    public void Tables()
    {
        var tables = Body(new TemplateDocumentBuilder().Table(Columns()).Space().TableWithoutRowLines(Columns()))
            .Elements<Table>().ToList();

        var rows = tables[0].Elements<TableRow>().ToList();
        // The header row is marked to repeat at the top of each page and is shaded D9E2F3.
        Assert.NotNull(rows[0].TableRowProperties!.GetFirstChild<TableHeader>());
        Assert.All(rows[0].Elements<TableCell>(), c => Assert.Equal("D9E2F3", c.TableCellProperties!.Shading!.Fill!.Value));
        // Data rows are kept from splitting across pages.
        Assert.NotNull(rows[1].TableRowProperties!.GetFirstChild<CantSplit>());
        Assert.Equal(BorderValues.Single, tables[0].Descendants<InsideHorizontalBorder>().Single().Val!.Value);
        Assert.Equal(JustificationValues.Right, rows[1].Elements<TableCell>().Last().Descendants<Justification>().Single().Val!.Value);

        // TableWithoutRowLines sets the inside horizontal border to Nil instead of Single.
        Assert.Equal(BorderValues.Nil, tables[1].Descendants<InsideHorizontalBorder>().Single().Val!.Value);
        // The header cells keep a bottom border, so the heading is still underlined.
        Assert.All(tables[1].GetFirstChild<TableRow>()!.Elements<TableCell>(),
            c => Assert.NotNull(c.TableCellProperties!.TableCellBorders!.GetFirstChild<BottomBorder>()));
    }

    [Fact]
    public void TotalsRows()
    {
        var table = Body(new TemplateDocumentBuilder().Totals(40,
            new TemplateTotal(new TemplateText("HT"), new TemplateText("{{Net}}")),
            new TemplateTotal(new TemplateText("TTC"), new TemplateText("{{Gross}}")))).GetFirstChild<Table>()!;

        var properties = table.GetFirstChild<TableProperties>()!;
        Assert.Equal(TableRowAlignmentValues.Right, properties.TableJustification!.Val!.Value);
        // 40% of the 10206-twip text width is 4082.4, kept as 4082, and the table sits against the
        // right margin.
        Assert.Equal("4082", properties.TableWidth!.Width!.Value);
        var rows = table.Elements<TableRow>().ToList();
        Assert.Equal(2, rows.Count);
        Assert.All(rows, row =>
        {
            var cells = row.Elements<TableCell>().ToList();
            // In every totals row the label and value cells, 2245 and 1837, add up to the 4082
            // table width.
            Assert.Equal(["2245", "1837"], cells.Select(c => c.TableCellProperties!.TableCellWidth!.Width!.Value));
            Assert.Equal(JustificationValues.Right, cells[1].Descendants<Justification>().Single().Val!.Value);
        });
    }

    [Fact]
    public void FooterWithPageNumbers()
    {
        var main = Open(new TemplateDocumentBuilder()
            .Footer(new TemplateText("big", Size: 12), new TemplateText("small", Size: 7)).ToArray());
        // The single footer reference holds a relationship id, which resolves to the FooterPart.
        var reference = main.Document!.Body!.Descendants<FooterReference>().Single();
        var paragraphs = ((FooterPart)main.GetPartById(reference.Id!.Value!)).Footer!.Elements<Paragraph>().ToList();

        // Size 12 comes out as 16 half-points (8 pt) while size 7 stays at 14, so footer text
        // above 8 points is lowered.
        Assert.Equal(["16", "14"], paragraphs.Take(2).Select(p => p.Descendants<FontSize>().Single().Val!.Value));
        var page = paragraphs[2];
        Assert.Equal(JustificationValues.Right, page.ParagraphProperties!.Justification!.Val!.Value);
        // A third, right-aligned paragraph holds the page fields. Texts and field codes are
        // joined, and each "1" is the field's cached result.
        Assert.Equal("Page {PAGE}1 / {NUMPAGES}1", string.Concat(page.Descendants().Select(e => e switch
        {
            Text t => t.Text,
            FieldCode f => $"{{{f.Text.Trim()}}}",
            _ => "",
        })));
    }

    [Fact]
    public void Output()
    {
        var builder = new TemplateDocumentBuilder()
            .Title("{{Title}}").Paragraph(new TemplateText("{{Text}}")).Space()
            .Columns(new TemplateColumn(50, [new TemplateText("a")], Boxed: true), new TemplateColumn(50, []))
            .Space().Table(Columns()).Space().TableWithoutRowLines(Columns()).Space()
            .Totals(40, new TemplateTotal(new TemplateText("HT"), new TemplateText("{{Net}}")))
            .Footer(new TemplateText("{{Company}}"));

        // The GUID and "sub" folders do not exist yet, so the call passes only if Save creates the
        // missing directories.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "sub", "template.docx");
        builder.Save(path);
        using (var saved = WordprocessingDocument.Open(path, false))
            Assert.Contains("{{Title}}", saved.MainDocumentPart!.Document!.Body!.InnerText);
        // Going up two levels from the file removes the whole GUID folder.
        Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path))!, true);

        // ToArray can be called repeatedly and gives the same content each time.
        Assert.Equal(Body(builder).InnerText, Body(builder).InnerText);
        using var document = WordprocessingDocument.Open(new MemoryStream(builder.ToArray()), false);
        // The validator reports no schema errors for the output that combines every block type.
        Assert.Empty(new OpenXmlValidator().Validate(document));
    }

    [Fact]
    public void PageMustBeSetBeforeContentAndLeaveRoom()
    {
        // The page can no longer be changed once content has been added.
        Assert.Throws<InvalidOperationException>(() => new TemplateDocumentBuilder().Space().Landscape());
        Assert.Throws<InvalidOperationException>(() => new TemplateDocumentBuilder().Space().Page(100, 100));
        // Margins of 10 on both sides of a 20-wide page leave no room for content.
        Assert.Throws<ArgumentOutOfRangeException>(() => new TemplateDocumentBuilder().Page(20, 100, 10));
        Assert.Throws<ArgumentOutOfRangeException>(() => new TemplateDocumentBuilder().Page(0, 100));
    }

    [Fact]
    public void SpaceIsAtLeastOnePoint()
    {
        // Space(0) is raised to one point: a line of 20 twips and a font of 2 half-points.
        var space = Body(new TemplateDocumentBuilder().Space(0)).GetFirstChild<Paragraph>()!;
        Assert.Equal("20", space.ParagraphProperties!.SpacingBetweenLines!.Line!.Value);
        Assert.Equal("2", space.Descendants<FontSize>().Single().Val!.Value);
    }
}
