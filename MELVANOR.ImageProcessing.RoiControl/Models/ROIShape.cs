/*
 * Common base for region shapes. Each has a fixed type supplied by the subclass, a string id that
 * defaults to a new GUID, a selection flag and a color name that defaults to "Red". Every setter
 * raises PropertyChanged, even when the new value equals the old one.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    /// <summary>
    /// Base class cho tất cả các loại ROI (Rectangle, Circle, Line, Polygon, etc.)
    /// </summary>
    public abstract class ROIShape : INotifyPropertyChanged
    {
        private string _id = Guid.NewGuid().ToString();
        private bool _isSelected = false;
        private string _color = "Red";

        public abstract ROIType ROIType { get; }

        public string Id
        {
            get => _id;
            set { _id = value; OnPropertyChanged(); }
        }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(); }
        }

        public string Color
        {
            get => _color;
            set { _color = value; OnPropertyChanged(); }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// This is public so that code outside the shape, such as the polygon adorner, can raise a
        /// change for a named property like "Points".
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
