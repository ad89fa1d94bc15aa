/*
 * Keeps five filter settings in fields and exposes them as ProcessorParameter entries for the
 * parameter control. GetParameters builds a new list from the current fields on each call.
 * SetParameter writes a value back to the field that its name selects, so the next read shows the
 * change, including which parameters are visible.
 */
using System.Collections.Generic;
using MELVANOR.ImageProcessing.Core;

namespace MELVANOR.ImageProcessing.Example;

/// <summary>
/// A sample processor for the parameter control: a filter whose type decides which parameters it
/// shows. It only stores its values; it processes no image.
/// </summary>
public class ExampleProcessor : ImageProcessorBase
{
    private string _filterType = "Gaussian";
    private int _kernelSize = 5;
    private double _sigma = 1.5;
    private bool _invert;
    private string _outputName = "filtered";

    public override string Name => "Example filter";

    public override string Description => "Smooths the image with the chosen filter.";

    /// <summary>
    /// Sigma's IsVisible follows the stored filter type. After SetParameter("FilterType",
    /// "Median"), the next call still lists Sigma but marks it hidden.
    /// </summary>
    public override IList<ProcessorParameter> GetParameters() => new List<ProcessorParameter>
    {
        new() { Name = "FilterType", DisplayName = "Filter type", ValueType = typeof(string), Value = _filterType,
                Options = new[] { "Gaussian", "Median" }, Description = "Changing it reloads the parameters." },
        new() { Name = "KernelSize", DisplayName = "Kernel size", ValueType = typeof(int), Value = _kernelSize,
                MinValue = 1, MaxValue = 15 },
        new() { Name = "Sigma", DisplayName = "Sigma", ValueType = typeof(double), Value = _sigma,
                MinValue = 0.1, MaxValue = 5.0, IsVisible = _filterType == "Gaussian" },
        new() { Name = "Invert", DisplayName = "Invert", ValueType = typeof(bool), Value = _invert },
        new() { Name = "OutputName", DisplayName = "Output name", ValueType = typeof(string), Value = _outputName },
    };

    public override void SetParameter(string name, object? value)
    {
        // An unknown name matches no case and is ignored. Each cast needs the value boxed as the
        // field's exact type, so a boxed double for KernelSize throws InvalidCastException.
        switch (name)
        {
            case "FilterType": _filterType = (string)value!; break;
            case "KernelSize": _kernelSize = (int)value!; break;
            case "Sigma": _sigma = (double)value!; break;
            case "Invert": _invert = (bool)value!; break;
            case "OutputName": _outputName = (string)value!; break;
        }
    }
}
