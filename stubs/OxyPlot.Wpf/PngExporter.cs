/*
 * Stand-in for OxyPlot.Wpf's PngExporter, which is not served here: hands the drawing to
 * OxyPlot.SkiaSharp's PngExporter, an image of Width x Height pixels drawn at Resolution dpi.
 */
using System.IO;

namespace OxyPlot.Wpf;

public class PngExporter
{
    public int Width { get; set; } = 600;

    public int Height { get; set; } = 400;

    public double Resolution { get; set; } = 96;

    public void Export(IPlotModel model, Stream stream) =>
        new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height, Dpi = (float)Resolution }.Export(model, stream);
}
