/*
 * Sets up a demo window that ties a PolygonRoiCanvas and a ProcessorParameterControl to a status
 * text. The constructor puts two polygons into a collection the canvas holds and gives the canvas
 * a generated grayscale image. It also sends the canvas's measure, click and right-click events,
 * and the control's parameter changes, to txtStatus. The button handlers save and load the
 * polygons as JSON next to the executable, switch the measuring unit, and unload or reload the
 * single processor instance.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MELVANOR.ImageProcessing.RoiControl;
using MELVANOR.ImageProcessing.RoiControl.Controls;
using MELVANOR.ImageProcessing.RoiControl.Models;

namespace MELVANOR.ImageProcessing.Example;

/// <summary>
/// One window with both controls: a PolygonRoiCanvas on a drawn gradient with two polygons, and a
/// ProcessorParameterControl editing an ExampleProcessor.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ObservableCollection<ROIShape> _rois = new();
    private readonly ExampleProcessor _processor = new();
    private readonly string _roiFile = Path.Combine(AppContext.BaseDirectory, "rois.json");

    public MainWindow()
    {
        InitializeComponent();

        _rois.Add(Polygon("Lime", (80, 80), (260, 60), (300, 220), (120, 260)));
        _rois.Add(Polygon("Red", (380, 200), (560, 240), (470, 400)));
        // Set before the canvas loads, so it subscribes to the collection and its polygons.
        roiCanvas.ROIItems = _rois;
        roiCanvas.ImageSource = Gradient(640, 480);

        cmbMeasureMode.ItemsSource = Enum.GetValues<MeasureMode>();

        roiCanvas.MeasureStatusChanged += (s, e) => txtStatus.Text = ((MeasureStatusEventArgs)e).Message;
        roiCanvas.MeasureCompleted += (s, e) =>
        {
            var m = (MeasureCompletedEventArgs)e;
            txtStatus.Text = $"{m.MeasureType}: {m.Distance:F2} px ({m.TotalCount} measurements)";
        };
        roiCanvas.CanvasClicked += (s, e) =>
        {
            var p = ((CanvasClickedEventArgs)e).Position;
            txtStatus.Text = $"Clicked at ({p.X:F0}, {p.Y:F0})";
        };
        roiCanvas.RightClick += (s, e) => txtStatus.Text = "Right click";

        parameterControl.ParameterChanged += (s, e) =>
        {
            // Rebuilds the status text from the processor's current parameters and lists only the
            // visible ones, each as Name = Value.
            var processor = parameterControl.GetProcessor();
            if (processor == null) return;
            txtStatus.Text = processor.Name + ": " + string.Join(", ",
                processor.GetParameters().Where(p => p.IsVisible).Select(p => $"{p.Name} = {p.Value}"));
        };
        parameterControl.LoadProcessor(_processor);
    }

    private static PolygonROI Polygon(string color, params (double X, double Y)[] points)
    {
        var roi = new PolygonROI { Color = color };
        foreach (var (x, y) in points)
            roi.Points.Add(new Point(x, y));
        return roi;
    }

    private static BitmapSource Gradient(int width, int height)
    {
        var pixels = new byte[width * height];
        // Brightness rises with x + y along the diagonal. For 640 by 480 the divisor is 1118, so
        // pixel (0, 0) is 0 and pixel (639, 479) is 255.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = (byte)(255 * (x + y) / (width + height - 2));
        // Gray8 uses one byte per pixel, so the stride equals the width.
        return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
    }

    private void ChkMillimetres_Changed(object sender, RoutedEventArgs e)
    {
        bool millimetres = ((CheckBox)sender).IsChecked == true;
        // Anything but a checked box, including a null IsChecked, gives a pixel size of 1.0 and
        // the unit px.
        roiCanvas.PixelSize = millimetres ? 0.05 : 1.0;
        roiCanvas.MeasureUnit = millimetres ? "mm" : "px";
    }

    private void BtnClearMeasurements_Click(object sender, RoutedEventArgs e)
    {
        roiCanvas.ClearMeasurements();
        txtStatus.Text = "Measurements cleared";
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        ROISerializer.SaveToFile(_rois, _roiFile);
        txtStatus.Text = $"Saved {_rois.Count} ROIs to {_roiFile}";
    }

    private void BtnLoad_Click(object sender, RoutedEventArgs e)
    {
        if (!File.Exists(_roiFile))
        {
            txtStatus.Text = $"No file at {_roiFile}; save first";
            return;
        }
        var loaded = ROISerializer.LoadFromFile(_roiFile);
        // The ROIs are replaced inside the same collection rather than by assigning a new one, so
        // the canvas keeps the collection it was given. The selection is cleared before the ROIs
        // it may refer to are removed.
        roiCanvas.SelectedROI = null!;
        _rois.Clear();
        foreach (var roi in loaded)
            _rois.Add(roi);
        txtStatus.Text = $"Loaded {loaded.Count} ROIs from {_roiFile}";
    }

    private void BtnToggleProcessor_Click(object sender, RoutedEventArgs e)
    {
        // Reloading passes the same ExampleProcessor, so the values edited before Clear appear
        // again.
        if (parameterControl.GetProcessor() == null)
            parameterControl.LoadProcessor(_processor);
        else
            parameterControl.Clear();
    }
}
