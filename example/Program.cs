/*
 * Builds a sample French invoice template through the fluent TemplateDocumentBuilder, with {{...}}
 * placeholders in the title, columns, tables, totals and footer. It saves the result as a .docx
 * file and prints the path it used.
 */
using Mitenia.Sdk.Reporting.Templates;

// With no argument the file is written as template.docx, relative to the current working
// directory.
var path = args.Length > 0 ? args[0] : "template.docx";

// A Space() separates two tables: Word and LibreOffice join tables that touch.
new TemplateDocumentBuilder()
    .Title("Facture {{Invoice.Number}}")
    .Paragraph(new TemplateText("Émise le {{Invoice.Date}}", Italic: true))
    .Space()
    .Columns(
        new TemplateColumn(50, [new TemplateText("{{Company.Name}}", Bold: true), new TemplateText("{{Company.Address}}")]),
        new TemplateColumn(50, [new TemplateText("{{Customer.Name}}", Bold: true), new TemplateText("{{Customer.Address}}")], Boxed: true))
    .Space()
    .Table(
        new TemplateTableColumn("Article", "{{Line.Label}}", 60),
        new TemplateTableColumn("Quantité", "{{Line.Quantity}}", 15, Right: true),
        new TemplateTableColumn("Montant", "{{Line.Amount}}", 25, Right: true))
    .Space()
    .TableWithoutRowLines(
        new TemplateTableColumn("Échéance", "{{Due.Date}}", 50),
        new TemplateTableColumn("Montant", "{{Due.Amount}}", 50, Right: true))
    .Space()
    .Totals(40,
        new TemplateTotal(new TemplateText("Total HT"), new TemplateText("{{Invoice.Net}}")),
        new TemplateTotal(new TemplateText("Total TTC", Bold: true), new TemplateText("{{Invoice.Gross}}", Bold: true)))
    .Footer(new TemplateText("{{Company.Name}} — {{Company.Legal}}"))
    .Save(path);

// The printed path is the same one passed to Save, whether it came from the argument or the
// default.
Console.WriteLine(path);
