/*
 * The base of the image processors that ProcessorParameterControl edits. A concrete processor,
 * supplied by the control's caller, describes itself and stores the values the editors write.
 */
using System.Collections.Generic;

namespace MELVANOR.ImageProcessing.Core;

/// <summary>
/// The base of an image processor whose parameters can be edited.
/// </summary>
public abstract class ImageProcessorBase
{
    public abstract string Name { get; }

    public abstract string Description { get; }

    /// <summary>
    /// Returns the parameters in display order, with their current values.
    /// </summary>
    public abstract IList<ProcessorParameter> GetParameters();

    /// <summary>
    /// Stores a new value for the parameter with the given name.
    /// </summary>
    public abstract void SetParameter(string name, object? value);
}
