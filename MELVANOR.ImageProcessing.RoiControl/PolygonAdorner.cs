/*
 * Places a draggable handle over each vertex of a polygon region and writes user edits into the
 * PolygonROI model rather than into the drawn shape. The constructor creates one handle per model
 * point, each tagged with its vertex index. Dragging a handle moves its vertex, ending a drag
 * raises a "Points" change on the model, and right-clicking a handle removes its vertex.
 * ArrangeOverride centers each handle on its current point, so layout must be invalidated after
 * points move.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using MELVANOR.ImageProcessing.RoiControl.Models;

namespace MELVANOR.ImageProcessing.RoiControl
{
    /// <summary>
    /// Adorner vẽ resize handles tại các vertex của Polygon
    /// </summary>
    public class PolygonAdorner : Adorner
    {
        /// <summary>
        /// The thumbs live here and are exposed through VisualChildrenCount and GetVisualChild, so
        /// the adorner renders and hit-tests them.
        /// </summary>
        private VisualCollection visualChildren;
        private List<ControlThumb> vertexThumbs = new List<ControlThumb>();
        /// <summary>
        /// Multiplies the 12-unit handle size used in ArrangeOverride.
        /// </summary>
        private double scaleFactor = 1.0;
        private PolygonROI polygonROI; // Dùng ROI model thay vì points

        public PolygonAdorner(UIElement adornedElement, double scaleFactor = 1.0, PolygonROI roiModel = null) : base(adornedElement)
        {
            visualChildren = new VisualCollection(this);
            this.scaleFactor = scaleFactor;
            this.polygonROI = roiModel; // Nhận ROI model

            int pointCount = polygonROI?.Points.Count ?? 0;
            for (int i = 0; i < pointCount; i++)
            {
                var thumb = new ControlThumb();
                thumb.DragDelta += HandleDrag;
                thumb.DragCompleted += HandleDragCompleted;
                thumb.MouseRightButtonDown += HandleRightClick;
                // The tag is fixed at creation, and every handler reads it back as the vertex
                // index into Points.
                thumb.Tag = i; // Lưu index
                thumb.Cursor = Cursors.Hand;
                vertexThumbs.Add(thumb);
                visualChildren.Add(thumb);
            }
        }

        /// <summary>
        /// Adds the drag offset to the handle's vertex. Replacing the element by index raises
        /// CollectionChanged on Points, and the index check skips handles whose vertex no longer
        /// exists.
        /// </summary>
        private void HandleDrag(object sender, DragDeltaEventArgs args)
        {
            if (sender is Thumb thumb && polygonROI != null)
            {
                int index = (int)thumb.Tag;

                // Update ROI model - Points.CollectionChanged sẽ tự trigger update Polygon
                if (index < polygonROI.Points.Count)
                {
                    var newPoint = new Point(
                        polygonROI.Points[index].X + args.HorizontalChange,
                        polygonROI.Points[index].Y + args.VerticalChange
                    );
                    polygonROI.Points[index] = newPoint;
                }

                // Runs ArrangeOverride again so the handle follows the moved vertex.
                InvalidateArrange();
            }
        }

        /// <summary>
        /// Drag deltas replace single points only, so this one property change marks the end of the
        /// whole drag.
        /// </summary>
        private void HandleDragCompleted(object sender, DragCompletedEventArgs args)
        {
            // Thông báo rằng Points đã thay đổi hoàn chỉnh để trigger undo/redo save
            if (polygonROI != null)
            {
                polygonROI.OnPropertyChanged("Points");
            }
        }

        /// <summary>
        /// A vertex is removed only while more than three points exist, so four points become
        /// three, but a polygon with three points keeps all of them.
        /// </summary>
        private void HandleRightClick(object sender, MouseButtonEventArgs e)
        {
            // Xóa điểm khi right-click (chỉ khi có nhiều hơn 3 điểm)
            if (polygonROI != null && polygonROI.Points.Count > 3)
            {
                if (sender is Thumb thumb)
                {
                    int index = (int)thumb.Tag;

                    // Remove from ROI model
                    polygonROI.Points.RemoveAt(index);

                    // Mark event as handled to prevent other handlers
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Each handle is a square of 12 times scaleFactor centered on its point. With scale 2 and
        /// a vertex at (100,50), it spans 24 units starting at (88,38). The loop stops at whichever
        /// is shorter, the handle list or the point list.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            if (polygonROI != null)
            {
                // Dùng ROI model points
                double handleSize = 12 * scaleFactor;
                for (int i = 0; i < vertexThumbs.Count && i < polygonROI.Points.Count; i++)
                {
                    var thumb = vertexThumbs[i];
                    thumb.Arrange(new Rect(
                        polygonROI.Points[i].X - handleSize / 2,
                        polygonROI.Points[i].Y - handleSize / 2,
                        handleSize,
                        handleSize
                    ));
                }
            }
            else
            {
                // Fallback: dùng points từ Polygon
                var polygon = (Polygon)AdornedElement;
                double handleSize = 12 * scaleFactor;
                for (int i = 0; i < vertexThumbs.Count && i < polygon.Points.Count; i++)
                {
                    var thumb = vertexThumbs[i];
                    thumb.Arrange(new Rect(
                        polygon.Points[i].X - handleSize / 2,
                        polygon.Points[i].Y - handleSize / 2,
                        handleSize,
                        handleSize
                    ));
                }
            }
            return finalSize;
        }

        protected override int VisualChildrenCount => visualChildren.Count;

        protected override Visual GetVisualChild(int index) => visualChildren[index];
    }
}
