/*
 * Thumb used as a vertex handle that takes a shared style, looked up once per type from the
 * library's theme dictionary, and falls back to a plain 12 by 12 size when that lookup failed.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;

namespace MELVANOR.ImageProcessing.RoiControl
{
    public class ControlThumb : Thumb
    {
        private static readonly Style thumbStyle;

        /// <summary>
        /// Any failure while loading the dictionary or casting the entry leaves the style null
        /// rather than throwing from the type initializer.
        /// </summary>
        static ControlThumb()
        {
            // Lấy style từ Generic.xaml khi package đã resolve được
            try
            {
                var d = new ResourceDictionary
                {
                    Source = new Uri("pack://application:,,,/MELVANOR.ImageProcessing.RoiControl;component/Themes/Generic.xaml", UriKind.Absolute)
                };
                thumbStyle = (Style)d["AreaControlThumbStyle"];
            }
            catch
            {
                thumbStyle = null;
            }
        }

        public ControlThumb()
        {
            if (thumbStyle != null)
            {
                Style = thumbStyle;
            }
            else
            {
                Width = 12;
                Height = 12;
            }
        }
    }
}
