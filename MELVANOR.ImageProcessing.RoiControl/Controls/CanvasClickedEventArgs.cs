using System.Windows;

namespace MELVANOR.ImageProcessing.RoiControl.Controls
{
    /// <summary>
    /// Vị trí click trên canvas, theo toạ độ pixel của ảnh.
    /// </summary>
    public class CanvasClickedEventArgs : RoutedEventArgs
    {
        public CanvasClickedEventArgs(RoutedEvent routedEvent, Point position) : base(routedEvent)
        {
            Position = position;
        }

        public Point Position { get; }
    }
}
