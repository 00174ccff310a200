/*
 * Stand-in for FastReport's PDF export settings, part of the FastReport stand-in (see Report.cs).
 * Report.Export writes Creator and Author into the document's info and compresses the content
 * streams when Compressed is set; the JPEG and print settings are kept but change nothing, since
 * the pictures are embedded as they come.
 */
namespace FastReport.Export.Pdf;

public class PDFExport : IDisposable
{
    public bool Compressed { get; set; }

    public string Creator { get; set; } = "";

    public string Author { get; set; } = "";

    public bool JpegCompression { get; set; }

    public int JpegQuality { get; set; }

    public bool PrintOptimized { get; set; }

    public void Dispose()
    {
    }
}
