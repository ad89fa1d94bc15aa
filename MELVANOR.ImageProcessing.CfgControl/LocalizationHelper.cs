/*
 * Looks up display strings in the assembly's embedded resource table for the current UI culture,
 * creating the ResourceManager on first use and reusing it after that.
 */
using System.Globalization;
using System.Resources;

namespace MELVANOR.ImageProcessing.CfgControl;
/// Localization Helper for accessing resources in code
public static class LocalizationHelper
{
    private static ResourceManager? _resourceManager;

    private static ResourceManager ResourceManager
    {
        get
        {
            if (_resourceManager == null)
            {
                _resourceManager = new ResourceManager("MELVANOR.ImageProcessing.CfgControl.Resources.Resources", 
                    typeof(LocalizationHelper).Assembly);
            }
            return _resourceManager;
        }
    }

    /// <summary>
    /// Gets a localized string by key
    /// </summary>
    /// <param name="key">Resource key</param>
    /// <returns>Localized string or key if not found</returns>
    public static string GetString(string key)
    {
        try
        {
            var result = ResourceManager.GetString(key, CultureInfo.CurrentUICulture);
            // Missing keys come back as null, so the key itself is shown; a lookup that throws
            // falls back to the key in the same way.
            return result ?? key;
        }
        catch
        {
            return key;
        }
    }
}
