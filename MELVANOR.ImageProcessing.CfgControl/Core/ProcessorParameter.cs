/*
 * One parameter of an image processor: what ProcessorParameterControl reads to pick and fill an
 * editor for it.
 */
using System;
using System.Collections.Generic;

namespace MELVANOR.ImageProcessing.Core;

/// <summary>
/// One parameter of an image processor.
/// </summary>
public class ProcessorParameter
{
    /// <summary>
    /// The name the processor's SetParameter takes.
    /// </summary>
    public string? Name { get; set; }

    public string? DisplayName { get; set; }

    public string? Description { get; set; }

    /// <summary>
    /// The type that chooses the editor: int, double or float, bool, or string.
    /// </summary>
    public Type ValueType { get; set; } = typeof(string);

    public object? Value { get; set; }

    /// <summary>
    /// The range of a numeric parameter; with both set the editor gets a slider.
    /// </summary>
    public object? MinValue { get; set; }

    public object? MaxValue { get; set; }

    /// <summary>
    /// The choices of a string parameter, or null for free text.
    /// </summary>
    public IList<string>? Options { get; set; }

    public bool IsVisible { get; set; } = true;
}
