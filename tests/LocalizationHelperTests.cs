/*
 * Checks that LocalizationHelper.GetString returns the embedded text for a known key and falls
 * back to the key itself for an unknown one.
 */
using MELVANOR.ImageProcessing.CfgControl;
using Xunit;

namespace MELVANOR.ImageProcessing.Tests;

public class LocalizationHelperTests
{
    [Fact]
    public void GetString_ReturnsTheEmbeddedText()
    {
        Assert.Equal("No processor selected", LocalizationHelper.GetString("NoProcessorSelected"));
    }

    [Fact]
    public void GetString_ReturnsTheKeyWhenTheResourcesLackIt()
    {
        Assert.Equal("NoSuchKey", LocalizationHelper.GetString("NoSuchKey"));
    }
}
