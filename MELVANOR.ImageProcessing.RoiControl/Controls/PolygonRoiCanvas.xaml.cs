/*
 * A WPF user control that shows an image with the ROI shapes bound to ROIItems and lets the user
 * take distance measurements on top of it. A left press on the canvas either pans the view, once
 * the pointer moves more than 5 units, or on release counts as a click. A click feeds the
 * measurement state machines and raises CanvasClicked. Measurements are drawn on a measure overlay
 * Canvas that is created when first needed. PointDistance takes two clicks and PointToLine three;
 * the finished group object keeps the visuals, its dots can be dragged or right-clicked away, and
 * the mode returns to None. Zoom, pan, selection and vertex changes lead to UpdateAdorner, which
 * rebuilds the edit adorner for a selected polygon.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Data;
using MediaBrushes = System.Windows.Media.Brushes; // Define Brushes alias for MediaBrushes
using MELVANOR.ImageProcessing.RoiControl.Models;

namespace MELVANOR.ImageProcessing.RoiControl.Controls
{
    /// <summary>
    /// PolygonRoiCanvas.xaml 的交互逻辑
    /// </summary>
    public partial class PolygonRoiCanvas : System.Windows.Controls.UserControl
    {
        #region Properties

        // ImageSource Property
        public static readonly System.Windows.DependencyProperty ImageSourceProperty =
            System.Windows.DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(null, OnImageSourceChanged));

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        // ROI Items Property
        public static readonly System.Windows.DependencyProperty ROIItemsProperty =
            System.Windows.DependencyProperty.Register("ROIItems", typeof(ObservableCollection<ROIShape>), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(null));

        /// <summary>
        /// Has no change callback: item and point subscriptions are made in the Loaded handler and
        /// then kept in step through CollectionChanged, so a collection assigned after Loaded has
        /// fired is not tracked until Loaded runs again.
        /// </summary>
        public ObservableCollection<ROIShape> ROIItems
        {
            get { return (ObservableCollection<ROIShape>)GetValue(ROIItemsProperty); }
            set { SetValue(ROIItemsProperty, value); }
        }

        // Zoom Scale Property
        public static readonly System.Windows.DependencyProperty ZoomScaleProperty =
            System.Windows.DependencyProperty.Register("ZoomScale", typeof(double), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(1.0, OnZoomScaleChanged));

        /// <summary>
        /// Only writes through this wrapper are clamped to 0.1..10; a binding, style or direct
        /// SetValue stores the value unclamped. Every change rebuilds the adorner via
        /// OnZoomScaleChanged.
        /// </summary>
        public double ZoomScale
        {
            get { return (double)GetValue(ZoomScaleProperty); }
            set { SetValue(ZoomScaleProperty, Math.Max(0.1, Math.Min(10, value))); }
        }

        // Pan Offset X Property
        public static readonly System.Windows.DependencyProperty PanOffsetXProperty =
            System.Windows.DependencyProperty.Register("PanOffsetX", typeof(double), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(0.0, OnPanOffsetChanged));

        /// <summary>
        /// Pan offsets grow from mouse drags and are set back to 0 by ResetView and the zoom
        /// buttons; a change rebuilds the adorner only while an ROI is selected.
        /// </summary>
        public double PanOffsetX
        {
            get { return (double)GetValue(PanOffsetXProperty); }
            set { SetValue(PanOffsetXProperty, value); }
        }

        // Pan Offset Y Property
        public static readonly System.Windows.DependencyProperty PanOffsetYProperty =
            System.Windows.DependencyProperty.Register("PanOffsetY", typeof(double), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(0.0, OnPanOffsetChanged));

        public double PanOffsetY
        {
            get { return (double)GetValue(PanOffsetYProperty); }
            set { SetValue(PanOffsetYProperty, value); }
        }

        // Canvas Width Property
        public static readonly System.Windows.DependencyProperty CanvasWidthProperty =
            System.Windows.DependencyProperty.Register("CanvasWidth", typeof(double), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(800.0));

        /// <summary>
        /// Set from the image size in OnImageSourceChanged; the crosshair, the measure overlay's
        /// bound size and ResetView's fit scale all read it. The 800x600 defaults apply until an
        /// image arrives.
        /// </summary>
        public double CanvasWidth
        {
            get { return (double)GetValue(CanvasWidthProperty); }
            set { SetValue(CanvasWidthProperty, value); }
        }

        // Canvas Height Property
        public static readonly System.Windows.DependencyProperty CanvasHeightProperty =
            System.Windows.DependencyProperty.Register("CanvasHeight", typeof(double), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(600.0));

        public double CanvasHeight
        {
            get { return (double)GetValue(CanvasHeightProperty); }
            set { SetValue(CanvasHeightProperty, value); }
        }

        // Selected ROI Property
        public static readonly System.Windows.DependencyProperty SelectedROIProperty =
            System.Windows.DependencyProperty.Register("SelectedROI", typeof(ROIShape), typeof(PolygonRoiCanvas), 
                new PropertyMetadata(null, OnSelectedROIChanged));

        /// <summary>
        /// Setting it flips IsSelected on the old and new shapes and rebuilds the adorner; null
        /// just clears the selection.
        /// </summary>
        public ROIShape SelectedROI
        {
            get { return (ROIShape)GetValue(SelectedROIProperty); }
            set { SetValue(SelectedROIProperty, value); }
        }

        // 像素精度和单位属性
        public static readonly DependencyProperty PixelSizeProperty =
            DependencyProperty.Register("PixelSize", typeof(double), typeof(PolygonRoiCanvas),
                new PropertyMetadata(1.0));

        /// <summary>
        /// Length per pixel used by FormatDistance; values of 0 or below, or exactly 1.0, fall back
        /// to plain pixel output.
        /// </summary>
        public double PixelSize
        {
            get => (double)GetValue(PixelSizeProperty);
            set => SetValue(PixelSizeProperty, value);
        }

        public static readonly DependencyProperty MeasureUnitProperty =
            DependencyProperty.Register("MeasureUnit", typeof(string), typeof(PolygonRoiCanvas),
                new PropertyMetadata("px"));

        /// <summary>
        /// Unit label for FormatDistance; "px" or null means distances are shown in pixels whatever
        /// PixelSize is.
        /// </summary>
        public string MeasureUnit
        {
            get => (string)GetValue(MeasureUnitProperty);
            set => SetValue(MeasureUnitProperty, value);
        }

        /// <summary>
        /// 根据PixelSize和Unit格式化距离显示文本
        /// </summary>
        internal string FormatDistance(double pixelDistance)
        {
            // Worked example: 12.5 px with PixelSize 0.02 and unit "mm" gives 12.5 * 0.02 = 0.25,
            // shown as "0.2500 mm"; with unit "px", PixelSize 1.0 or PixelSize 0 the same input
            // gives "12.50 px".
            var unit = MeasureUnit ?? "px";
            // PixelSize of exactly 1.0 is treated as uncalibrated even when a real unit is set, so
            // the result is labelled px, not with that unit.
            if (unit == "px" || PixelSize <= 0 || PixelSize == 1.0)
                return $"{pixelDistance:F2} px";

            double realDistance = pixelDistance * PixelSize;
            return $"{realDistance:F4} {unit}";
        }

        // 十字线显示开关
        public static readonly DependencyProperty ShowCrosshairProperty =
            DependencyProperty.Register("ShowCrosshair", typeof(bool), typeof(PolygonRoiCanvas),
                new PropertyMetadata(false, OnShowCrosshairChanged));

        public bool ShowCrosshair
        {
            get => (bool)GetValue(ShowCrosshairProperty);
            set => SetValue(ShowCrosshairProperty, value);
        }

        /// <summary>
        /// Adds or removes the crosshair lines directly on mainCanvas; true builds them for the
        /// current CanvasWidth/CanvasHeight.
        /// </summary>
        private static void OnShowCrosshairChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;
            if ((bool)e.NewValue)
                canvas.AddCrosshair();
            else
                canvas.RemoveCrosshair();
        }

        /// <summary>
        /// Draws one red horizontal and one red vertical line through the canvas centre in image
        /// coordinates, e.g. 800x600 gives y = 300 and x = 400.
        /// </summary>
        private void AddCrosshair()
        {
            // Removing first makes repeat calls, such as a new image loaded while the crosshair is
            // on, replace the lines instead of stacking a second pair.
            RemoveCrosshair(); // 先移除之前的，避免重复
            double w = CanvasWidth, h = CanvasHeight;
            // With no usable size there is no centre, so no lines are drawn even though
            // ShowCrosshair is true.
            if (w <= 0 || h <= 0) return;

            _crosshairH = new Line { X1 = 0, Y1 = h / 2, X2 = w, Y2 = h / 2 };
            _crosshairH.Stroke = MediaBrushes.Red;
            _crosshairH.StrokeThickness = 1;
            _crosshairH.Opacity = 0.7;
            // Not hit-testable, so clicks on the line fall through to the canvas and ROI shapes
            // beneath it.
            _crosshairH.IsHitTestVisible = false;

            _crosshairV = new Line { X1 = w / 2, Y1 = 0, X2 = w / 2, Y2 = h };
            _crosshairV.Stroke = MediaBrushes.Red;
            _crosshairV.StrokeThickness = 1;
            _crosshairV.Opacity = 0.7;
            _crosshairV.IsHitTestVisible = false;

            // Appended last, so they draw above children added earlier but below a measure overlay
            // created afterwards.
            mainCanvas.Children.Add(_crosshairH);
            mainCanvas.Children.Add(_crosshairV);
        }

        /// <summary>
        /// Does nothing for lines already removed; nulling the fields lets AddCrosshair and later
        /// calls tell whether lines are present.
        /// </summary>
        private void RemoveCrosshair()
        {
            if (_crosshairH != null)
            {
                mainCanvas.Children.Remove(_crosshairH);
                _crosshairH = null;
            }
            if (_crosshairV != null)
            {
                mainCanvas.Children.Remove(_crosshairV);
                _crosshairV = null;
            }
        }

        // 测量模式
        public static readonly DependencyProperty CurrentMeasureModeProperty =
            DependencyProperty.Register("CurrentMeasureMode", typeof(MeasureMode), typeof(PolygonRoiCanvas),
                new PropertyMetadata(MeasureMode.None, OnMeasureModeChanged));

        /// <summary>
        /// Selects which click sequence HandleMeasureClick runs; both completion paths set it back
        /// to None, so each measurement needs the mode set again.
        /// </summary>
        public MeasureMode CurrentMeasureMode
        {
            get => (MeasureMode)GetValue(CurrentMeasureModeProperty);
            set => SetValue(CurrentMeasureModeProperty, value);
        }

        public bool IsMeasuring => CurrentMeasureMode != MeasureMode.None;

        // 每组量测
        private readonly List<MeasureGroup> _ppGroups = new();
        /// <summary>
        /// Pan anchor in imageDisplayGrid coordinates; it moves only when a pan step is applied.
        /// </summary>
        private System.Windows.Point lastMousePosition;
        /// <summary>
        /// Set once the pointer has moved past the pan threshold during a press, so that the
        /// release is not treated as a click.
        /// </summary>
        private bool isDragging = false;

        /// <summary>
        /// Entering a measuring mode creates the overlay if needed; going back to None discards
        /// only half-finished input and keeps finished measurements on screen.
        /// </summary>
        private static void OnMeasureModeChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;
            var newMode = (MeasureMode)e.NewValue;
            if (newMode != MeasureMode.None)
                canvas.EnsureMeasureOverlay();
            else
                canvas.ClearPendingElements();
        }

        /// <summary>
        /// 切换到None时，只清理pending中间状态，保留已完成的量测
        /// </summary>
        private void ClearPendingElements()
        {
            // Pending elements are only ever added to the overlay, so without an overlay there is
            // nothing to remove.
            if (_measureOverlay == null) return;

            if (_pendingDot != null)
            {
                _measureOverlay.Children.Remove(_pendingDot);
                _pendingDot = null;
            }
            _pendingPoint = null;

            // 清理PointToLine未完成的临时图形
            if (_ptlTempDot1 != null) { _measureOverlay.Children.Remove(_ptlTempDot1); _ptlTempDot1 = null; }
            if (_ptlTempDot2 != null) { _measureOverlay.Children.Remove(_ptlTempDot2); _ptlTempDot2 = null; }
            if (_ptlTempLine != null) { _measureOverlay.Children.Remove(_ptlTempLine); _ptlTempLine = null; }
            // Resetting the click counter together with the stored points returns the PointToLine
            // sequence to its first-click state.
            _ptlTempL1 = _ptlTempL2 = null;
            _ptlClickCount = 0;
        }

        /// <summary>
        /// 确保量测覆盖层存在（不清除已有量测结果）
        /// </summary>
        private void EnsureMeasureOverlay()
        {
            // Returns at once when the overlay exists, so its measurements are kept.
            if (_measureOverlay != null) return;
            // A Transparent background, unlike a null one, makes the whole overlay area respond to
            // hit testing.
            _measureOverlay = new Canvas { IsHitTestVisible = true, Background = MediaBrushes.Transparent };
            // Binding to CanvasWidth/CanvasHeight keeps the overlay the size of the image when a
            // new image changes them; no Left/Top is set, so overlay coordinates match mainCanvas
            // coordinates.
            _measureOverlay.SetBinding(WidthProperty, new System.Windows.Data.Binding("CanvasWidth") { Source = this });
            _measureOverlay.SetBinding(HeightProperty, new System.Windows.Data.Binding("CanvasHeight") { Source = this });
            mainCanvas.Children.Add(_measureOverlay);
        }

        /// <summary>
        /// 彻底移除覆盖层和所有量测结果
        /// </summary>
        private void RemoveMeasureOverlay()
        {
            // Removing the overlay takes every measurement visual with it, so the group lists only
            // need clearing, not removal element by element.
            if (_measureOverlay != null)
            {
                mainCanvas.Children.Remove(_measureOverlay);
                _measureOverlay = null;
            }
            _ppGroups.Clear();

            // 也移除PointToLine
            _ptlGroups.Clear();

            // 重置当前状态
            _pendingDot = null;
            // The pending and temporary visuals went away with the overlay; only the references
            // and the click counter need resetting so the next measurement starts fresh.
            _pendingPoint = null;
            _ptlTempDot1 = _ptlTempDot2 = null;
            _ptlTempL1 = _ptlTempL2 = null;
            _ptlTempLine = null;
            _ptlClickCount = 0;

            // 重置拖拽状态（防止残留）
            _mDraggingDot = null;
            // Clearing the drag target stops a later mouse move from updating a group that no
            // longer exists.
            _mDraggingOwner = null;
        }

        /// <summary>
        /// 清除所有量测
        /// </summary>
        public void ClearMeasurements() => RemoveMeasureOverlay();

        /// <summary>
        /// 获取当前量测总数
        /// </summary>
        public int MeasureCount => _ppGroups.Count + _ptlGroups.Count;

        /// <summary>
        /// Routes a non-drag left click, in mainCanvas coordinates, to the state machine for the
        /// current mode; any other mode does nothing here.
        /// </summary>
        private void HandleMeasureClick(System.Windows.Point pos)
        {
            // The overlay is gone if measurements were cleared while a mode stayed active, because
            // no mode change fired; it is recreated here.
            if (_measureOverlay == null) EnsureMeasureOverlay();
            if (_measureOverlay == null) return;

            if (CurrentMeasureMode == MeasureMode.PointDistance)
                HandlePointDistanceClick(pos);
            else if (CurrentMeasureMode == MeasureMode.PointToLine)
                HandlePointToLineClick(pos);
        }

        /// <summary>
        /// Two-click sequence: the first click leaves a red pending dot, and the second builds a
        /// finished group from the stored point and this one.
        /// </summary>
        private void HandlePointDistanceClick(System.Windows.Point pos)
        {
            if (!_pendingPoint.HasValue)
            {
                _pendingPoint = pos;
                _pendingDot = CreateMDot(MediaBrushes.Red);
                _measureOverlay.Children.Add(_pendingDot);
                SetDotPos(_pendingDot, pos);
                RaiseMeasureStatusChanged($"点点距 - 第一点: ({pos.X:F0}, {pos.Y:F0})，请点击第二个点");
            }
            else
            {
                // The finished group draws its own dots, so the pending dot is removed rather than
                // reused.
                var grp = CreatePPGroup(_pendingPoint.Value, pos);
                _ppGroups.Add(grp);
                _measureOverlay.Children.Remove(_pendingDot);
                _pendingDot = null; _pendingPoint = null;
                // For PointDistance the event carries both clicked points; MeasureCount already
                // includes the new group.
                RaiseMeasureCompleted(grp.P1, grp.P2, grp.Distance, MeasureCount, "PointDistance");
                // Returning to None fires OnMeasureModeChanged, whose cleanup finds nothing
                // pending because the fields were just cleared.
                CurrentMeasureMode = MeasureMode.None;
            }
        }

        /// <summary>
        /// Builds and positions the visuals of one PointDistance measurement on the overlay; the
        /// returned group owns these elements for later drags and deletion.
        /// </summary>
        private MeasureGroup CreatePPGroup(System.Windows.Point p1, System.Windows.Point p2)
        {
            var grp = new MeasureGroup { P1 = p1, P2 = p2 };
            // The line and label ignore hit testing, so only the two dots respond to drag and
            // right-click.
            grp.Line = new Line { Stroke = MediaBrushes.Lime, StrokeThickness = 2, IsHitTestVisible = false };
            grp.Label = new TextBlock { Foreground = MediaBrushes.Yellow, FontSize = 13, FontWeight = FontWeights.Bold, IsHitTestVisible = false };
            grp.Dot1 = CreateMDot(MediaBrushes.Red);
            grp.Dot2 = CreateMDot(MediaBrushes.Blue);
            // The adding order sets the draw order: the dots go in last, so they sit on top of the
            // line and label.
            foreach (var el in new System.Windows.UIElement[] { grp.Line, grp.Label, grp.Dot1, grp.Dot2 })
                _measureOverlay!.Children.Add(el);
            SetDotPos(grp.Dot1, p1); SetDotPos(grp.Dot2, p2);
            grp.UpdateLine();
            // The label is formatted with the current PixelSize and MeasureUnit; it is formatted
            // again only when a dot is dragged.
            grp.UpdateLabel(FormatDistance(grp.Distance));
            return grp;
        }

        /// <summary>
        /// Three-click state machine driven by _ptlClickCount: clicks 1 and 2 place the line ends,
        /// and click 3 places the measured point and finishes.
        /// </summary>
        private void HandlePointToLineClick(System.Windows.Point pos)
        {
            _ptlClickCount++;
            // The counter never passes 3 here, because the third click sets it back to 0 before
            // returning.
            if (_ptlClickCount == 1)
            {
                _ptlTempL1 = pos;
                _ptlTempDot1 = CreateMDot(MediaBrushes.Lime);
                _measureOverlay!.Children.Add(_ptlTempDot1);
                SetDotPos(_ptlTempDot1, pos);
                RaiseMeasureStatusChanged($"点线距 - 直线端点1: ({pos.X:F0}, {pos.Y:F0})，请点击直线端点2");
            }
            else if (_ptlClickCount == 2)
            {
                _ptlTempL2 = pos;
                _ptlTempDot2 = CreateMDot(MediaBrushes.Lime);
                _measureOverlay!.Children.Add(_ptlTempDot2);
                SetDotPos(_ptlTempDot2, pos);
                // Temporary preview of the defined line; on the third click it and both temporary
                // dots are replaced by the group's own visuals.
                _ptlTempLine = new Line
                {
                    Stroke = MediaBrushes.Lime,
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                    X1 = _ptlTempL1!.Value.X, Y1 = _ptlTempL1.Value.Y,
                    X2 = pos.X, Y2 = pos.Y
                };
                _measureOverlay!.Children.Add(_ptlTempLine);
                RaiseMeasureStatusChanged("点线距 - 直线已定义，请点击测量点");
            }
            else if (_ptlClickCount == 3)
            {
                // Both line ends are non-null here: clicks 1 and 2 set them, and every path that
                // clears them also resets the counter.
                var grp = CreatePTLGroup(_ptlTempL1!.Value, _ptlTempL2!.Value, pos);
                _ptlGroups.Add(grp);
                if (_ptlTempDot1 != null) _measureOverlay!.Children.Remove(_ptlTempDot1);
                if (_ptlTempDot2 != null) _measureOverlay!.Children.Remove(_ptlTempDot2);
                if (_ptlTempLine != null) _measureOverlay!.Children.Remove(_ptlTempLine);
                _ptlTempDot1 = _ptlTempDot2 = null; _ptlTempLine = null;
                _ptlTempL1 = _ptlTempL2 = null; _ptlClickCount = 0;
                // For PointToLine the event's two points are the measured point and the group's
                // FootPoint, rather than two clicked points.
                RaiseMeasureCompleted(grp.P, grp.FootPoint, grp.Distance, MeasureCount, "PointToLine");
                CurrentMeasureMode = MeasureMode.None;
            }
        }

        /// <summary>
        /// Builds the visuals of one PointToLine measurement: main line, a dashed ExtLine that
        /// starts collapsed, a dashed PerpLine, a foot marker and a label, then the three draggable
        /// dots; UpdateVisuals receives the formatted distance to lay them out.
        /// </summary>
        private PointToLineGroup CreatePTLGroup(System.Windows.Point l1, System.Windows.Point l2, System.Windows.Point p)
        {
            var grp = new PointToLineGroup { L1 = l1, L2 = l2, P = p };
            grp.MainLine = new Line { Stroke = MediaBrushes.Lime, StrokeThickness = 2, IsHitTestVisible = false };
            grp.ExtLine = new Line { Stroke = MediaBrushes.Lime, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
            grp.PerpLine = new Line { Stroke = MediaBrushes.Yellow, StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false };
            grp.FootDot = new Ellipse { Width = 8, Height = 8, Fill = MediaBrushes.Cyan, Stroke = MediaBrushes.White, StrokeThickness = 1, IsHitTestVisible = false };
            grp.Label = new TextBlock { Foreground = MediaBrushes.Yellow, FontSize = 13, FontWeight = FontWeights.Bold, IsHitTestVisible = false };
            grp.DotL1 = CreateMDot(MediaBrushes.Lime);
            grp.DotL2 = CreateMDot(MediaBrushes.Lime);
            grp.DotP = CreateMDot(MediaBrushes.Red);
            // The draggable dots are added last, so they draw above every line and the label.
            foreach (var el in new System.Windows.UIElement[] { grp.MainLine, grp.ExtLine, grp.PerpLine, grp.FootDot, grp.Label, grp.DotL1, grp.DotL2, grp.DotP })
                _measureOverlay!.Children.Add(el);
            SetDotPos(grp.DotL1, l1); SetDotPos(grp.DotL2, l2); SetDotPos(grp.DotP, p);
            grp.UpdateVisuals(FormatDistance(grp.Distance));
            return grp;
        }

        /// <summary>
        /// Every measurement dot, pending or final, gets the same drag and right-click handlers;
        /// dots not owned by a group find no owner, so those handlers leave them alone.
        /// </summary>
        private Ellipse CreateMDot(System.Windows.Media.Brush fill)
        {
            var dot = new Ellipse { Width = 12, Height = 12, Fill = fill, Stroke = MediaBrushes.White, StrokeThickness = 1.5, Cursor = System.Windows.Input.Cursors.Hand };
            // Keeps a context menu from opening on the dot, since a right-click on a dot deletes
            // its measurement.
            dot.SetValue(ContextMenuService.IsEnabledProperty, false);
            dot.MouseLeftButtonDown += MDot_Down;
            dot.MouseMove += MDot_Move;
            dot.MouseLeftButtonUp += MDot_Up;
            // Tunnelling right-up is used so the dot sees the right-click before bubbling handlers
            // on its ancestors.
            dot.PreviewMouseRightButtonUp += MDot_RightClick;
            return dot;
        }

        /// <summary>
        /// Positions by centre: a 12-wide dot at (100, 50) gets Left 94 and Top 44, so the stored
        /// point is the middle of the dot.
        /// </summary>
        private static void SetDotPos(Ellipse dot, System.Windows.Point pos)
        {
            Canvas.SetLeft(dot, pos.X - dot.Width / 2);
            Canvas.SetTop(dot, pos.Y - dot.Height / 2);
        }

        // M拖拽
        private Ellipse? _mDraggingDot;
        /// <summary>
        /// The group being dragged, a MeasureGroup or a PointToLineGroup, which MDot_Move tells
        /// apart by type.
        /// </summary>
        private object? _mDraggingOwner;
        /// <summary>
        /// Which of the owner's dots is moving: "Dot1"/"Dot2" for MeasureGroup,
        /// "DotL1"/"DotL2"/"DotP" for PointToLineGroup.
        /// </summary>
        private string? _mDraggingRole;

        /// <summary>
        /// Finds the group that owns the pressed dot, searching PointDistance groups first, and
        /// starts a drag only if one is found.
        /// </summary>
        private void MDot_Down(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Ellipse dot) return;
            foreach (var g in _ppGroups)
            {
                if (g.Dot1 == dot) { _mDraggingOwner = g; _mDraggingRole = "Dot1"; break; }
                if (g.Dot2 == dot) { _mDraggingOwner = g; _mDraggingRole = "Dot2"; break; }
            }
            // _mDraggingOwner is null between drags because MDot_Up and RemoveMeasureOverlay clear
            // it, so this tells whether the first loop found a match.
            if (_mDraggingOwner == null)
            {
                foreach (var g in _ptlGroups)
                {
                    if (g.DotL1 == dot) { _mDraggingOwner = g; _mDraggingRole = "DotL1"; break; }
                    if (g.DotL2 == dot) { _mDraggingOwner = g; _mDraggingRole = "DotL2"; break; }
                    if (g.DotP == dot) { _mDraggingOwner = g; _mDraggingRole = "DotP"; break; }
                }
            }
            // Capturing keeps Move and Up events coming to this dot when the pointer outruns its
            // 12-pixel area; marking the press handled stops it bubbling to the enclosing
            // elements.
            if (_mDraggingOwner != null) { _mDraggingDot = dot; dot.CaptureMouse(); e.Handled = true; }
        }

        private void MDot_Move(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Ignores moves when no drag is active, including the pointer passing over a dot with
            // no press.
            if (_mDraggingDot == null || _mDraggingOwner == null || _measureOverlay == null) return;
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            // Overlay coordinates are the same space as the click positions stored in the groups.
            var pos = e.GetPosition(_measureOverlay);
            SetDotPos(_mDraggingDot, pos);
            if (_mDraggingOwner is MeasureGroup grp)
            {
                // Any role other than "Dot1" moves P2.
                if (_mDraggingRole == "Dot1") grp.P1 = pos; else grp.P2 = pos;
                grp.UpdateLine(); grp.UpdateLabel(FormatDistance(grp.Distance));
                // MeasureCompleted is raised on every move, so listeners get the live distance
                // throughout the drag, not just once.
                RaiseMeasureCompleted(grp.P1, grp.P2, grp.Distance, MeasureCount, "PointDistance");
            }
            else if (_mDraggingOwner is PointToLineGroup ptl)
            {
                if (_mDraggingRole == "DotL1") ptl.L1 = pos;
                else if (_mDraggingRole == "DotL2") ptl.L2 = pos;
                else if (_mDraggingRole == "DotP") ptl.P = pos;
                ptl.UpdateVisuals(FormatDistance(ptl.Distance));
                // Each move updates the visuals through UpdateVisuals and reports the measured
                // point and the foot point, the same pair as the third-click event.
                RaiseMeasureCompleted(ptl.P, ptl.FootPoint, ptl.Distance, MeasureCount, "PointToLine");
            }
            e.Handled = true;
        }

        /// <summary>
        /// Ends a drag by releasing capture and clearing the dot and owner; the next press
        /// overwrites the role string.
        /// </summary>
        private void MDot_Up(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_mDraggingDot != null) { _mDraggingDot.ReleaseMouseCapture(); _mDraggingDot = null; _mDraggingOwner = null; e.Handled = true; }
        }

        /// <summary>
        /// Deletes the whole measurement that owns the right-clicked dot, in any mode; the status
        /// event reports how many remain.
        /// </summary>
        private void MDot_RightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not Ellipse dot || _measureOverlay == null) return;
            foreach (var grp in _ppGroups)
            {
                if (grp.Dot1 == dot || grp.Dot2 == dot)
                {
                    foreach (var el in new System.Windows.UIElement[] { grp.Dot1, grp.Dot2, grp.Line, grp.Label })
                        _measureOverlay.Children.Remove(el);
                    // Returning right after Remove matters, because continuing the foreach over a
                    // modified List would throw InvalidOperationException.
                    _ppGroups.Remove(grp);
                    RaiseMeasureStatusChanged($"已删除测量 | 剩余 {MeasureCount} 条");
                    // Only the first matching group is removed; the PointToLine loop below runs
                    // only when no PointDistance group matched.
                    e.Handled = true; return;
                }
            }
            foreach (var grp in _ptlGroups)
            {
                if (grp.DotL1 == dot || grp.DotL2 == dot || grp.DotP == dot)
                {
                    foreach (var el in new System.Windows.UIElement[] { grp.DotL1, grp.DotL2, grp.DotP, grp.MainLine, grp.ExtLine, grp.PerpLine, grp.FootDot, grp.Label })
                        _measureOverlay.Children.Remove(el);
                    _ptlGroups.Remove(grp);
                    RaiseMeasureStatusChanged($"已删除测量 | 剩余 {MeasureCount} 条");
                    e.Handled = true; return;
                }
            }
        }
        #endregion

        #region Routed Events

        /// <summary>
        /// Bubbling event raised for each left press and release that did not turn into a pan, with
        /// the position in mainCanvas coordinates.
        /// </summary>
        public event RoutedEventHandler CanvasClicked
        {
            add { AddHandler(CanvasClickedEvent, value); }
            remove { RemoveHandler(CanvasClickedEvent, value); }
        }

        public static readonly System.Windows.RoutedEvent CanvasClickedEvent =
            EventManager.RegisterRoutedEvent("CanvasClicked",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PolygonRoiCanvas));

        /// <summary>
        /// Raised from Canvas_MouseRightButtonDown with plain RoutedEventArgs and no position.
        /// </summary>
        public event RoutedEventHandler RightClick
        {
            add { AddHandler(RightClickEvent, value); }
            remove { RemoveHandler(RightClickEvent, value); }
        }

        public static readonly System.Windows.RoutedEvent RightClickEvent =
            EventManager.RegisterRoutedEvent("RightClick",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PolygonRoiCanvas));

        /// <summary>
        /// 每次完成一组量测时发出
        /// </summary>
        public event RoutedEventHandler MeasureCompleted
        {
            add { AddHandler(MeasureCompletedEvent, value); }
            remove { RemoveHandler(MeasureCompletedEvent, value); }
        }

        /// <summary>
        /// Its args are MeasureCompletedEventArgs; it is raised when a measurement finishes and
        /// again on each move while one of its dots is dragged.
        /// </summary>
        public static readonly System.Windows.RoutedEvent MeasureCompletedEvent =
            EventManager.RegisterRoutedEvent("MeasureCompleted",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PolygonRoiCanvas));

        /// <summary>
        /// 量测状态变化通知
        /// </summary>
        public event RoutedEventHandler MeasureStatusChanged
        {
            add { AddHandler(MeasureStatusChangedEvent, value); }
            remove { RemoveHandler(MeasureStatusChangedEvent, value); }
        }

        /// <summary>
        /// Its args are MeasureStatusEventArgs with a message: prompts after the early clicks, and
        /// a remaining count after a deletion.
        /// </summary>
        public static readonly System.Windows.RoutedEvent MeasureStatusChangedEvent =
            EventManager.RegisterRoutedEvent("MeasureStatusChanged",
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(PolygonRoiCanvas));
        #endregion

        #region Event Raising

        private void RaiseMeasureCompleted(System.Windows.Point p1, System.Windows.Point p2, double distance, int totalCount, string measureType)
        {
            // MeasureType is set after construction, so handlers can read "PointDistance" or
            // "PointToLine" to know what p1 and p2 mean.
            var e = new MeasureCompletedEventArgs(MeasureCompletedEvent, p1, p2, distance, totalCount);
            e.MeasureType = measureType;
            RaiseEvent(e);
        }

        /// <summary>
        /// 发出量测状态变化事件
        /// </summary>
        private void RaiseMeasureStatusChanged(string message)
        {
            RaiseEvent(new MeasureStatusEventArgs(MeasureStatusChangedEvent, message));
        }

        /// <summary>
        /// Being virtual, a subclass can override it to change or extend click reporting; the base
        /// raises CanvasClickedEvent.
        /// </summary>
        protected virtual void OnCanvasClicked(System.Windows.Point position)
        {
            RaiseEvent(new CanvasClickedEventArgs(CanvasClickedEvent, position));
        }

        protected virtual void OnRightClick()
        {
            RaiseEvent(new RoutedEventArgs(RightClickEvent));
        }

        #endregion

        #region Property Changed Handlers

        /// <summary>
        /// The adorner now in mainCanvas's adorner layer, kept so UpdateAdorner can remove it
        /// before adding a replacement.
        /// </summary>
        private Adorner? currentAdorner = null;
        /// <summary>
        /// Factor per zoom step: from 1.0 one step in gives 1.2, then 1.44; one step out gives
        /// about 0.833.
        /// </summary>
        private const double ZoomStep = 1.2;

        // ===== 十字线 =====
        private Line? _crosshairH;
        /// <summary>
        /// Both crosshair lines are null whenever the crosshair is not drawn.
        /// </summary>
        private Line? _crosshairV;

        // ===== 量测覆盖层 =====
        private Canvas? _measureOverlay;

        // ===== 点点距（多组支持）=====
        private Ellipse? _pendingDot;
        /// <summary>
        /// Holds the first PointDistance click until the second arrives; HasValue is what the click
        /// handler tests to tell the two clicks apart.
        /// </summary>
        private System.Windows.Point? _pendingPoint;

        // ===== 点线距（状态机）=====
        private int _ptlClickCount = 0;
        /// <summary>
        /// Temporary visuals for a PointToLine in progress, removed on the third click or by
        /// ClearPendingElements.
        /// </summary>
        private Ellipse? _ptlTempDot1, _ptlTempDot2;
        private Line? _ptlTempLine;
        /// <summary>
        /// Line end points from clicks 1 and 2, used on the third click.
        /// </summary>
        private System.Windows.Point? _ptlTempL1, _ptlTempL2;

        // ===== 每组量测记录 =====

        private readonly List<PointToLineGroup> _ptlGroups = new();
        #endregion

        #region Initialization & Event Handlers

        /// <summary>
        /// Collection subscriptions wait for Loaded and use whatever ROIItems holds at that point.
        /// </summary>
        public PolygonRoiCanvas()
        {
            InitializeComponent();

            // Register loaded event to subscribe to collection changed
            this.Loaded += PolygonRoiCanvas_Loaded;
        }

        /// <summary>
        /// Loaded can fire more than once, each time the control enters a visual tree, so every
        /// subscription is removed before it is added to avoid duplicate handlers.
        /// </summary>
        private void PolygonRoiCanvas_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.ROIItems != null)
            {
                // Subscribe to collection changed to track new items (once, though Loaded fires again)
                ROIItems.CollectionChanged -= ROIItems_CollectionChanged;
                ROIItems.CollectionChanged += ROIItems_CollectionChanged;
                
                // Subscribe to existing items
                foreach (var item in ROIItems)
                {
                    item.PropertyChanged -= ROI_PropertyChanged;
                    item.PropertyChanged += ROI_PropertyChanged;
                    // Only polygon ROIs have their Points collection watched, since only they get
                    // an adorner.
                    if (item is PolygonROI polygon)
                    {
                        polygon.Points.CollectionChanged -= Points_CollectionChanged;
                        polygon.Points.CollectionChanged += Points_CollectionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Keeps handlers in step with the ROI list: items in NewItems are subscribed and items in
        /// OldItems unsubscribed.
        /// </summary>
        private void ROIItems_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
            {
                foreach (ROIShape item in e.NewItems)
                {
                    item.PropertyChanged += ROI_PropertyChanged;
                    if (item is PolygonROI polygon)
                    {
                        polygon.Points.CollectionChanged += Points_CollectionChanged;
                    }
                }
            }
            if (e.OldItems != null)
            {
                foreach (ROIShape item in e.OldItems)
                {
                    item.PropertyChanged -= ROI_PropertyChanged;
                    if (item is PolygonROI polygon)
                    {
                        polygon.Points.CollectionChanged -= Points_CollectionChanged;
                    }
                }
            }
        }

        /// <summary>
        /// Vertex additions or removals on the selected polygon rebuild its adorner; Replace, Move
        /// and Reset changes do not.
        /// </summary>
        private void Points_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // When points are removed or added, if this is the selected polygon, update adorner
            if (e.Action == NotifyCollectionChangedAction.Remove || e.Action == NotifyCollectionChangedAction.Add)
            {
                if (SelectedROI is PolygonROI polyRoi && sender == polyRoi.Points)
                {
                     // Use dispatcher to ensure layout update
                     Dispatcher.BeginInvoke(new Action(() => 
                     {
                         // Queued rather than run inline, so the rebuild happens after the
                         // collection change has finished reaching its other handlers.
                         UpdateAdorner();
                     }), System.Windows.Threading.DispatcherPriority.Render);
                }
            }
        }

        /// <summary>
        /// A selection flag change or a replaced Points collection rebuilds the adorner;
        /// UpdateAdorner itself decides from SelectedROI whether one is shown.
        /// </summary>
        private void ROI_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ROIShape.IsSelected))
            {
                UpdateAdorner();
            }
            else if (e.PropertyName == nameof(PolygonROI.Points) && sender is PolygonROI)
            {
                UpdateAdorner();
            }
        }

        #endregion

        #region Mouse Event Handlers

        /// <summary>
        /// Wheel zoom multiplies or divides by ZoomStep and clamps, e.g. 9.0 zoomed in gives 10.8,
        /// clamped to 10; pan offsets are left as they are.
        /// </summary>
        private void Canvas_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            var previousScale = ZoomScale;
            double newScale = e.Delta > 0 ? (previousScale * ZoomStep) : (previousScale / ZoomStep);
            newScale = Math.Max(0.1, Math.Min(10, newScale));

            // Skipping near-zero changes avoids setting ZoomScale again, and so rebuilding the
            // adorner, when the scale is already at a limit.
            if (Math.Abs(newScale - previousScale) > 0.001)
            {
                ZoomScale = newScale;
            }

            e.Handled = true;
        }

        /// <summary>
        /// Starts a press that becomes either a pan or a click; capturing mainCanvas keeps moves
        /// and the release coming even if the pointer leaves it.
        /// </summary>
        private void Canvas_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The anchor is taken relative to imageDisplayGrid, so pan deltas are in that
            // element's units rather than in image coordinates.
            lastMousePosition = e.GetPosition(imageDisplayGrid);
            isDragging = false;
            mainCanvas.CaptureMouse();
        }

        private void Canvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed && mainCanvas.IsMouseCaptured)
            {
                System.Windows.Point currentPosition = e.GetPosition(imageDisplayGrid);
                var delta = currentPosition - lastMousePosition;

                // Movement under 5 units is ignored, so a slightly shaky click still counts as a
                // click; the anchor stays put, so small moves add up, e.g. 3 units and then 3 more
                // in the same direction give a 6-unit delta that starts the pan.
                if (delta.Length > 5)
                {
                    isDragging = true;
                    PanOffsetX += delta.X;
                    PanOffsetY += delta.Y;
                    // The anchor moves only when a pan step is applied, so each step shifts the
                    // view by the full distance since the last step.
                    lastMousePosition = currentPosition;
                }
            }
        }

        /// <summary>
        /// A press that never panned is a click, reported in mainCanvas coordinates so it lines up
        /// with the image and the measure overlay.
        /// </summary>
        private void Canvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            mainCanvas.ReleaseMouseCapture();

            if (!isDragging)
            {
                var position = e.GetPosition(mainCanvas);

                // 量测模式下优先处理量测
                if (IsMeasuring)
                {
                    // The measurement click does not consume the click: CanvasClicked is still
                    // raised for the same position.
                    HandleMeasureClick(position);
                }

                OnCanvasClicked(position);
            }

            isDragging = false;
        }

        private void Canvas_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnRightClick();
        }

        /// <summary>
        /// Selects an ROI when its visual is pressed: the shape comes from the element's
        /// DataContext, and marking the event handled keeps the press from reaching handlers
        /// further up.
        /// </summary>
        private void ROI_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement element && element.DataContext is ROIShape roi)
            {
                SelectedROI = roi;
                e.Handled = true;
            }
        }

        #endregion

        #region Utility Methods

        /// <summary>
        /// Zeroes the pan at once and later fits the whole image into imageDisplayGrid, e.g. a
        /// 2000x1000 image in a 1000x600 area gets min(0.5, 0.6) = 0.5.
        /// </summary>
        public void ResetView()
        {
            PanOffsetX = 0;
            PanOffsetY = 0;

            // Without the grid or an image size there is nothing to fit, so the scale falls back
            // to 1.
            if (imageDisplayGrid == null || CanvasWidth <= 0 || CanvasHeight <= 0)
            {
                ZoomScale = 1.0;
                return;
            }

            // Queued on the dispatcher because ActualWidth/ActualHeight reflect the last layout
            // pass, which may not include the new image size yet.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                double containerWidth = imageDisplayGrid.ActualWidth;
                double containerHeight = imageDisplayGrid.ActualHeight;

                if (containerWidth > 0 && containerHeight > 0)
                {
                    // The fit goes through the ZoomScale wrapper, so the result is held within 0.1
                    // and 10 even for very large or very small images.
                    ZoomScale = Math.Min(containerWidth / CanvasWidth, containerHeight / CanvasHeight);
                }
                else
                {
                    ZoomScale = 1.0;
                }

                // Pan is zeroed again in case the user panned between the call and this queued
                // run.
                PanOffsetX = 0;
                PanOffsetY = 0;
            }), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Button zoom applies only if the result stays within 10, so from 9.0 (9.0 x 1.2 = 10.8)
        /// nothing changes, whereas the wheel would clamp to 10; it also zeroes the pan.
        /// </summary>
        private void BtnZoomIn_Click(object sender, RoutedEventArgs e)
        {
            double newScale = ZoomScale * ZoomStep;
            if (newScale <= 10)
            {
                ZoomScale = newScale;
                PanOffsetX = 0;
                PanOffsetY = 0;
            }
        }

        /// <summary>
        /// Mirror of zoom in with a 0.1 floor: from 0.11, 0.11 / 1.2 ≈ 0.092 is refused and the
        /// scale stays at 0.11.
        /// </summary>
        private void BtnZoomOut_Click(object sender, RoutedEventArgs e)
        {
            double newScale = ZoomScale / ZoomStep;
            if (newScale >= 0.1)
            {
                ZoomScale = newScale;
                PanOffsetX = 0;
                PanOffsetY = 0;
            }
        }

        private void BtnReset_Click(object sender, RoutedEventArgs e)
        {
            ResetView();
        }

        /// <summary>
        /// Rebuilds rather than updates: the current adorner is removed, and for a selected
        /// PolygonROI whose visual is found a new PolygonAdorner is added.
        /// </summary>
        private void UpdateAdorner()
        {
             // 1. Remove the current adorner
            if (currentAdorner != null)
            {
                 // The layer is null when mainCanvas has no AdornerLayer above it, e.g. before it
                 // is in a visual tree; the reference is dropped either way.
                 var layer = AdornerLayer.GetAdornerLayer(mainCanvas);
                 if (layer != null)
                 {
                     layer.Remove(currentAdorner);
                 }
                 currentAdorner = null;
            }
            
            // 2. Add new if needed
            if (SelectedROI != null && SelectedROI.IsSelected)
            {
                var visual = FindROIVisual(SelectedROI);
                if (visual != null)
                {
                    var layer = AdornerLayer.GetAdornerLayer(mainCanvas);
                    if (layer != null)
                    {
                        // Reciprocal of the zoom, e.g. 0.5 at ZoomScale 2, passed to the adorner
                        // along with the shape.
                        double inverseZoom = 1.0 / ZoomScale;
                        
                        // Only a PolygonROI gets an adorner; other shapes leave currentAdorner
                        // null and show none.
                        if (SelectedROI is PolygonROI polyRoi)
                        {
                            currentAdorner = new PolygonAdorner(visual, inverseZoom, polyRoi);
                        }
                        
                        if (currentAdorner != null)
                        {
                            layer.Add(currentAdorner);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Finds the Polygon drawn for an ROI: takes the first ItemsControl under mainCanvas,
        /// matches the item by reference, then searches its container; returns null for non-polygon
        /// ROIs or when nothing is found.
        /// </summary>
        private UIElement? FindROIVisual(ROIShape roi)
        {
            var itemsControl = this.FindVisualChild<ItemsControl>(mainCanvas);
            if (itemsControl != null)
            {
                for (int i = 0; i < itemsControl.Items.Count; i++)
                {
                    if (itemsControl.Items[i] == roi)
                    {
                        var container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                        if (container == null)
                        {
                            // The container may not be generated yet, for example right after the
                            // item was added; forcing a layout pass creates it so the second
                            // lookup can succeed.
                            itemsControl.UpdateLayout();
                            container = itemsControl.ItemContainerGenerator.ContainerFromIndex(i) as ContentPresenter;
                        }

                        if (container != null)
                        {
                            if (roi is PolygonROI)
                            {
                                // Returns the first Polygon in the container's subtree, in
                                // depth-first order.
                                return this.FindVisualChild<Polygon>(container);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Depth-first pre-order search: a matching child is returned before its own descendants or
        /// later siblings are looked at; returns null if no element of type T lies below parent.
        /// </summary>
        private T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);

                if (child is T typedChild)
                {
                    return typedChild;
                }

                var result = FindVisualChild<T>(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
        #endregion

        #region Dependency Property Changed Callbacks

        /// <summary>
        /// Sizes the canvas from the new image and fits the view to it; a null image leaves the
        /// previous size.
        /// </summary>
        private static void OnImageSourceChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;
            if (e.NewValue is BitmapSource imageSource)
            {
                // BitmapSource gives pixel counts rather than DIP Width/Height, so a
                // 2000-pixel-wide image at 192 DPI still yields CanvasWidth 2000, not 1000.
                canvas.CanvasWidth = imageSource.PixelWidth;
                canvas.CanvasHeight = imageSource.PixelHeight;
                canvas.ResetView();
            }
            else if (e.NewValue is ImageSource imgSource)
            {
                // Other ImageSource types, such as drawings, have only DIP sizes.
                canvas.CanvasWidth = imgSource.Width;
                canvas.CanvasHeight = imgSource.Height;
                canvas.ResetView();
            }
            // 重载图片后在新图上重绘十字线
            if (canvas.ShowCrosshair)
                canvas.AddCrosshair();
        }

        /// <summary>
        /// Every zoom change rebuilds the adorner with the new inverse zoom.
        /// </summary>
        private static void OnZoomScaleChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;
            canvas.UpdateAdorner();
        }

        /// <summary>
        /// Pan changes rebuild the adorner only while the selected ROI has IsSelected set.
        /// </summary>
        private static void OnPanOffsetChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;
            if (canvas.SelectedROI != null && canvas.SelectedROI.IsSelected)
            {
                canvas.UpdateAdorner();
            }
        }

        /// <summary>
        /// Keeps the models' IsSelected flags in step with SelectedROI: the old shape is cleared
        /// before the new one is set, and the adorner is rebuilt after both.
        /// </summary>
        private static void OnSelectedROIChanged(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            var canvas = (PolygonRoiCanvas)d;

            if (e.OldValue is ROIShape oldROI)
            {
                oldROI.IsSelected = false;
            }

            if (e.NewValue is ROIShape newROI)
            {
                newROI.IsSelected = true;
            }
            
            // This last rebuild runs even if the flag changes already caused one through
            // ROI_PropertyChanged, so an ROI that was never subscribed still gets its adorner.
            canvas.UpdateAdorner();
        }

        #endregion
    }
}
