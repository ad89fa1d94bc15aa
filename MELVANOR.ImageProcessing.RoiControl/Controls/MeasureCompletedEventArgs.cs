using System.Windows;

namespace MELVANOR.ImageProcessing.RoiControl.Controls
{
    /// <summary>
    /// Kết quả một lần đo: hai điểm, khoảng cách (px) và tổng số phép đo hiện có.
    /// </summary>
    public class MeasureCompletedEventArgs : RoutedEventArgs
    {
        public MeasureCompletedEventArgs(RoutedEvent routedEvent, Point p1, Point p2, double distance, int totalCount)
            : base(routedEvent)
        {
            P1 = p1;
            P2 = p2;
            Distance = distance;
            TotalCount = totalCount;
        }

        public Point P1 { get; }
        public Point P2 { get; }
        public double Distance { get; }
        public int TotalCount { get; }

        /// <summary>"PointDistance" or "PointToLine".</summary>
        public string MeasureType { get; set; }
    }
}
