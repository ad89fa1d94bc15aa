using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using System.Windows;

namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    /// <summary>
    /// Polygon ROI - Hình đa giác tự do
    /// </summary>
    public class PolygonROI : ROIShape
    {
        /// <summary>
        /// Mutations inside this collection do not raise PropertyChanged; only replacing the
        /// collection does.
        /// </summary>
        private ObservableCollection<Point> _points = new ObservableCollection<Point>();

        /// <summary>
        /// Danh sách các điểm vertex (ObservableCollection cho UI binding)
        /// </summary>
        public ObservableCollection<Point> Points
        {
            get => _points;
            set
            {
                _points = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// List<Point> cho JSON serialization
        /// </summary>
        [JsonPropertyName("PointsList")]
        public List<Point> PointsList
        {
            get => new List<Point>(_points);
            set
            {
                // Replaces the collection instance, so bindings or handlers attached to the old
                // Points collection stop seeing changes. A null value gives an empty polygon.
                _points = new ObservableCollection<Point>(value ?? new List<Point>());
                OnPropertyChanged("Points"); // Notify Points changed
            }
        }

        public override ROIType ROIType => ROIType.Polygon;
    }
}
