/*
 * Value converter between point sequences and the PointCollection that a Polygon's Points property
 * takes. It builds a new collection in each direction instead of handing back the input.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace MELVANOR.ImageProcessing.RoiControl
{
    /// <summary>
    /// Converter để convert ObservableCollection&lt;Point&gt; sang PointCollection cho Polygon.Points binding
    /// </summary>
    public class PointListToPointCollectionConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a point sequence, including null, yields an empty PointCollection
        /// rather than null, so the bound polygon draws nothing.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is List<Point> pointList)
            {
                return new PointCollection(pointList);
            }
            if (value is ObservableCollection<Point> observableList)
            {
                return new PointCollection(observableList);
            }
            if (value is IEnumerable<Point> enumerable)
            {
                return new PointCollection(enumerable);
            }
            return new PointCollection();
        }

        /// <summary>
        /// Only a PointCollection converts back. Its points are added one by one to a new
        /// ObservableCollection, and any other value gives an empty collection.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is PointCollection pointCollection)
            {
                var observableList = new ObservableCollection<Point>();
                foreach (var point in pointCollection)
                {
                    observableList.Add(point);
                }
                return observableList;
            }
            return new ObservableCollection<Point>();
        }
    }
}
