/*
 * Keeps a Polygon's drawn points in step with an ObservableCollection<Point> set through the
 * PointsSource attached property. When the property changes, the old collection's handler is
 * removed and a handler on the new collection rebuilds the polygon's points on every collection
 * change. Two static dictionaries keyed by polygon record the attached collection and its handler,
 * so Unloaded can detach them and Loaded can reattach them while that collection is still the
 * source. Updates are posted to the polygon's dispatcher at Render priority.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace MELVANOR.ImageProcessing.RoiControl
{
    // Attached property để bind ObservableCollection<Point> với Polygon.Points
    public static class PolygonPointsBehavior
    {
        /// <summary>
        /// Setting this on anything other than a Polygon is accepted but ignored by the change
        /// callback.
        /// </summary>
        public static readonly DependencyProperty PointsSourceProperty =
            DependencyProperty.RegisterAttached(
                "PointsSource",
                typeof(ObservableCollection<Point>),
                typeof(PolygonPointsBehavior),
                new PropertyMetadata(null, OnPointsSourceChanged)
            );

        /// <summary>
        /// Maps each polygon to its current source collection, and to the handler it added there;
        /// static, so entries live until the polygon unloads or the source changes.
        /// </summary>
        private static readonly Dictionary<Polygon, ObservableCollection<Point>> _attachedCollections
            = new Dictionary<Polygon, ObservableCollection<Point>>();
        private static readonly Dictionary<Polygon, NotifyCollectionChangedEventHandler> _attachedHandlers
            = new Dictionary<Polygon, NotifyCollectionChangedEventHandler>();

        public static ObservableCollection<Point> GetPointsSource(DependencyObject obj)
        {
            return (ObservableCollection<Point>)obj.GetValue(PointsSourceProperty);
        }

        public static void SetPointsSource(DependencyObject obj, ObservableCollection<Point> value)
        {
            obj.SetValue(PointsSourceProperty, value);
        }

        private static void OnPointsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Polygon polygon) return;

            // Detach old collection
            if (e.OldValue is ObservableCollection<Point> oldCollection)
            {
                // Remove the handler that was added at attach time
                if (_attachedHandlers.Remove(polygon, out var oldHandler))
                    oldCollection.CollectionChanged -= oldHandler;
                // This entry is removed even when no handler was recorded, so the polygon counts
                // as detached.
                _attachedCollections.Remove(polygon);
            }

            // Attach new collection
            if (e.NewValue is ObservableCollection<Point> newCollection)
            {
                // Update points ngay
                UpdatePolygonPoints(polygon, newCollection);

                // Listen for changes
                var handler = GetCollectionChangedHandler(polygon);

                // The handler is stored next to its collection so that Unloaded removes the exact
                // same delegate that was added here.
                newCollection.CollectionChanged += handler;
                _attachedCollections[polygon] = newCollection;
                _attachedHandlers[polygon] = handler;

                // Cleanup when polygon is unloaded
                polygon.Unloaded += (s, args) =>
                {
                    // Unloaded detaches the handler but leaves PointsSource set. Removing the
                    // collection entry is what allows Loaded to reattach later.
                    if (_attachedCollections.TryGetValue(polygon, out var collection)
                        && _attachedHandlers.Remove(polygon, out var attached))
                    {
                        collection.CollectionChanged -= attached;
                        _attachedCollections.Remove(polygon);
                    }
                };

                // Attach again when the polygon is loaded again and this is still its source
                polygon.Loaded += (s, args) =>
                {
                    // Reattaches only if Unloaded detached the handler and the property still
                    // holds this collection, so a source replaced in the meantime is not revived.
                    // The same handler delegate is reused.
                    if (!_attachedCollections.ContainsKey(polygon) && GetPointsSource(polygon) == newCollection)
                    {
                        UpdatePolygonPoints(polygon, newCollection);
                        newCollection.CollectionChanged += handler;
                        _attachedCollections[polygon] = newCollection;
                        _attachedHandlers[polygon] = handler;
                    }
                };
            }
        }

        /// <summary>
        /// The handler captures the polygon, not the collection, and takes the collection from the
        /// event sender.
        /// </summary>
        private static NotifyCollectionChangedEventHandler GetCollectionChangedHandler(Polygon polygon)
        {
            return (s, args) =>
            {
                if (s is ObservableCollection<Point> collection)
                {
                    UpdatePolygonPoints(polygon, collection);
                }
            };
        }

        /// <summary>
        /// Queued on the polygon's dispatcher at Render priority. The points are read when the
        /// queued call runs, not when it is queued, so several quick changes each rebuild from the
        /// collection's state at the time they run.
        /// </summary>
        private static void UpdatePolygonPoints(Polygon polygon, ObservableCollection<Point> points)
        {
            // Ensure UI thread
            polygon.Dispatcher.BeginInvoke(() =>
            {
                polygon.Points = new PointCollection(points);
            }, System.Windows.Threading.DispatcherPriority.Render);
        }
    }
}
