/*
 * Stand-in for OxyPlot.Wpf's PlotView, which is not served here: a WPF element that shows its Model
 * as a picture drawn through PngExporter at the element's size. It attaches itself to the model, so
 * PlotModel.InvalidatePlot draws it again, and so does a change of size. No zoom, pan or tracker.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf;

public class PlotView : FrameworkElement, IPlotView
{
    public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
        nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, OnModelChanged));

    private BitmapImage? _picture;

    public PlotView() => SizeChanged += (_, _) => InvalidatePlot();

    public PlotModel? Model
    {
        get => (PlotModel?)GetValue(ModelProperty);
        set => SetValue(ModelProperty, value);
    }

    private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (PlotView)d;
        ((IPlotModel?)e.OldValue)?.AttachPlotView(null);
        ((IPlotModel?)e.NewValue)?.AttachPlotView(view);
        view.InvalidatePlot();
    }

    public PlotModel ActualModel => Model!;

    Model IView.ActualModel => Model!;

    public IController ActualController { get; } = new PlotController();

    public OxyRect ClientArea => new(0, 0, ActualWidth, ActualHeight);

    /// <summary>
    /// May be called from any thread; the picture is drawn on the UI thread.
    /// </summary>
    public void InvalidatePlot(bool updateData = true) => Dispatcher.InvokeAsync(Redraw);

    private void Redraw()
    {
        _picture = null;
        if (Model != null && ActualWidth >= 1 && ActualHeight >= 1)
        {
            var stream = new MemoryStream();
            new PngExporter { Width = (int)ActualWidth, Height = (int)ActualHeight }.Export(Model, stream);
            stream.Position = 0;
            _picture = new BitmapImage();
            _picture.BeginInit();
            _picture.CacheOption = BitmapCacheOption.OnLoad;
            _picture.StreamSource = stream;
            _picture.EndInit();
            _picture.Freeze();
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        if (_picture != null)
            drawingContext.DrawImage(_picture, new Rect(RenderSize));
    }

    // Not shown by this stand-in: no tracker, zoom rectangle, cursor or clipboard.
    public void HideTracker() { }

    public void ShowTracker(TrackerHitResult trackerHitResult) { }

    public void HideZoomRectangle() { }

    public void ShowZoomRectangle(OxyRect rectangle) { }

    public void SetCursorType(CursorType cursorType) { }

    public void SetClipboardText(string text) { }
}
