using System.Windows;

namespace MELVANOR.ImageProcessing.RoiControl.Controls
{
    /// <summary>
    /// Thông báo trạng thái đo (hướng dẫn bước tiếp theo, số phép đo còn lại).
    /// </summary>
    public class MeasureStatusEventArgs : RoutedEventArgs
    {
        public MeasureStatusEventArgs(RoutedEvent routedEvent, string message) : base(routedEvent)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
