/*
 * Stand-in for the FastReport package, which is not served here; own code with only the members
 * that the dashboard's PDF export calls. Load reads a report template's XML: its parameters and, on
 * each page in order, the bands with their text, picture and table objects. Prepare lays the pages
 * out as plain lines: each [Parameter] and, in a band bound to a data source, each [Source.Column]
 * is replaced by its value, once for every row of that source. Export writes those lines and
 * pictures one after another into a PDF file with PDFsharp. No layout engine.
 */
using System.Collections;
using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using FastReport.Data;
using FastReport.Export.Pdf;
using FastReport.Table;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace FastReport;

public class Report : IDisposable
{
    private readonly Dictionary<string, object?> _parameters = new();
    private readonly Dictionary<string, DataSourceBase> _dataSources = new();
    private readonly List<List<PreparedItem>> _prepared = new();

    public List<ReportPage> Pages { get; } = new();

    public void Load(string fileName)
    {
        var root = XDocument.Load(fileName).Root!;
        foreach (var parameter in root.Descendants("Parameter"))
            _parameters[(string)parameter.Attribute("Name")!] = null;

        foreach (var pageElement in root.Elements("ReportPage"))
        {
            var page = new ReportPage();
            foreach (var bandElement in pageElement.Descendants().Where(e => e.Name.LocalName.EndsWith("Band")))
            {
                var band = new Band((string?)bandElement.Attribute("DataSource"));
                foreach (var element in bandElement.Elements())
                {
                    object? item = element.Name.LocalName switch
                    {
                        "TextObject" => new TextObject((string?)element.Attribute("Text") ?? ""),
                        "PictureObject" => new PictureObject((string?)element.Attribute("DataColumn") ?? ""),
                        "TableObject" => LoadTable(element, page),
                        _ => null
                    };
                    if (item == null) continue;
                    band.Objects.Add(item);
                    page.AllObjects.Add(item);
                }
                page.Bands.Add(band);
            }
            Pages.Add(page);
        }
    }

    private static TableObject LoadTable(XElement element, ReportPage page)
    {
        var table = new TableObject { Name = (string?)element.Attribute("Name") ?? "" };
        foreach (var _ in element.Elements("TableColumn"))
            table.Columns.Add(new TableColumn());
        foreach (var rowElement in element.Elements("TableRow"))
        {
            var row = rowElement.Elements("TableCell")
                .Select(c => new TableCell { Name = (string?)c.Attribute("Name") ?? "", Text = (string?)c.Attribute("Text") ?? "" })
                .ToList();
            table.Rows.Add(row);
            page.AllObjects.AddRange(row);
        }
        return table;
    }

    public void RegisterData(DataTable data, string name) =>
        _dataSources[name] = new DataSourceBase(data.Rows.Cast<DataRow>()
            .Select(r => data.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => (object?)r[c]))
            .ToList());

    public void RegisterData(IEnumerable data, string name) =>
        _dataSources[name] = new DataSourceBase(data.Cast<object>()
            .Select(o => o.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(o)))
            .ToList());

    public DataSourceBase GetDataSource(string alias) => _dataSources[alias];

    public void SetParameterValue(string complexName, object? value) => _parameters[complexName] = value;

    /// <summary>
    /// Builds every page's lines and pictures from the template, the data and the parameters as
    /// they are now. In a band bound to a data source, a text or table row that names the source
    /// gives one line per data row, and the others one line.
    /// </summary>
    public void Prepare()
    {
        _prepared.Clear();
        foreach (var page in Pages)
        {
            var items = new List<PreparedItem>();
            foreach (var band in page.Bands)
            {
                DataSourceBase? source = null;
                if (band.DataSource != null && (!_dataSources.TryGetValue(band.DataSource, out source) || !source.Enabled))
                    continue;
                foreach (var item in band.Objects)
                {
                    switch (item)
                    {
                        case TextObject text:
                            items.AddRange(Lines(text.Text, band.DataSource, source).Select(l => new PreparedItem(0, l, null)));
                            break;
                        case TableObject table:
                            foreach (var cells in table.Rows)
                            {
                                var visible = cells.Where((_, i) => i >= table.Columns.Count || table.Columns[i].Visible);
                                var line = string.Join("   ", visible.Select(c => c.Text));
                                items.AddRange(Lines(line, band.DataSource, source).Select(l => new PreparedItem(table.Left, l, null)));
                            }
                            break;
                        case PictureObject picture:
                            var parts = picture.DataColumn.Split('.', 2);
                            if (parts.Length == 2 && _dataSources.TryGetValue(parts[0], out var pictureSource)
                                && pictureSource.Rows.FirstOrDefault()?.GetValueOrDefault(parts[1]) is byte[] png)
                                items.Add(new PreparedItem(0, null, png));
                            break;
                    }
                }
            }
            _prepared.Add(items);
        }
    }

    private IEnumerable<string> Lines(string text, string? dataSource, DataSourceBase? source) =>
        source != null && text.Contains("[" + dataSource + ".")
            ? source.Rows.Select(row => Expand(text, dataSource, row))
            : new[] { Expand(text, dataSource, null) };

    /// <summary>
    /// Replaces [Name] with a parameter's value and [Source.Column] with the column's value in the
    /// band's current row; any other bracketed text stays as it is.
    /// </summary>
    private string Expand(string text, string? dataSource, Dictionary<string, object?>? row) =>
        Regex.Replace(text, @"\[([^\[\]]+)\]", m =>
        {
            var name = m.Groups[1].Value;
            if (_parameters.TryGetValue(name, out var value)) return Format(value);
            var parts = name.Split('.', 2);
            if (row != null && parts.Length == 2 && parts[0] == dataSource && row.TryGetValue(parts[1], out value))
                return Format(value);
            return m.Value;
        });

    private static string Format(object? value) => Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";

    /// <summary>
    /// Writes the prepared pages, each starting a new PDF page, with one line of text after another
    /// and each picture scaled to the page width; a page that fills up goes on on the next one.
    /// </summary>
    public void Export(PDFExport export, string fileName)
    {
        if (_prepared.Count == 0) Prepare();
        GlobalFontSettings.UseWindowsFontsUnderWindows = true;

        using var document = new PdfDocument();
        document.Info.Creator = export.Creator;
        document.Info.Author = export.Author;
        document.Options.CompressContentStreams = export.Compressed;
        var font = new XFont("Arial", 9);
        const double margin = 40, lineHeight = 13;

        foreach (var items in _prepared)
        {
            var page = document.AddPage();
            var gfx = XGraphics.FromPdfPage(page);
            double y = margin, width = page.Width.Point - 2 * margin;
            foreach (var item in items)
            {
                XImage? image = item.Picture == null ? null : XImage.FromStream(new MemoryStream(item.Picture));
                double height = image == null ? lineHeight : width * image.PixelHeight / image.PixelWidth;
                if (y + height > page.Height.Point - margin && y > margin)
                {
                    gfx.Dispose();
                    page = document.AddPage();
                    gfx = XGraphics.FromPdfPage(page);
                    y = margin;
                }
                if (image != null)
                    gfx.DrawImage(image, margin, y, width, height);
                else
                    gfx.DrawString(item.Text!, font, XBrushes.Black, new XPoint(margin + item.Indent, y + lineHeight - 3));
                y += height;
            }
            gfx.Dispose();
        }
        document.Save(fileName);
    }

    public void Dispose()
    {
    }

    private sealed record PreparedItem(double Indent, string? Text, byte[]? Picture);
}

public class ReportPage
{
    /// <summary>
    /// Every object on the page, the cells of its tables included.
    /// </summary>
    public List<object> AllObjects { get; } = new();

    internal List<Band> Bands { get; } = new();
}

internal sealed class Band(string? dataSource)
{
    public string? DataSource { get; } = dataSource;

    public List<object> Objects { get; } = new();
}

internal sealed record TextObject(string Text);

internal sealed record PictureObject(string DataColumn);
