/*
 * Holds the shapes for one point-to-point measurement and repositions them from P1 and P2. The
 * caller must set Line and Label before calling the update methods, which also make those shapes
 * visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    /// <summary>
    /// Nhóm hiển thị cho khoảng cách đo điểm-điểm:
    /// Dot1, Dot2, đường thẳng 2 điểm, Label nhão khoảng cách.
    /// </summary>
    public class MeasureGroup
    {
        public Ellipse Dot1 { get; set; }
        public Ellipse Dot2 { get; set; }
        public Line Line { get; set; }
        public TextBlock Label { get; set; }

        public Point P1 { get; set; }
        public Point P2 { get; set; }

        /// <summary>
        /// This is the Euclidean length, so P1 (0,0) and P2 (3,4) give 5.
        /// </summary>
        public double Distance
        {
            get
            {
                double dx = P2.X - P1.X;
                double dy = P2.Y - P1.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }
        }

        public void UpdateLine()
        {
            Line.X1 = P1.X;
            Line.Y1 = P1.Y;
            Line.X2 = P2.X;
            Line.Y2 = P2.Y;
            Line.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// With no text given, the label shows the distance to two decimals, such as "5.00 px". It
        /// sits 8 right of and 18 above the midpoint, so a midpoint of (1.5,2) gives left 9.5 and
        /// top -16.
        /// </summary>
        public void UpdateLabel(string distanceText = null)
        {
            Label.Text = distanceText ?? $"{Distance:F2} px";
            Canvas.SetLeft(Label, (P1.X + P2.X) / 2 + 8);
            Canvas.SetTop(Label, (P1.Y + P2.Y) / 2 - 18);
            Label.Visibility = Visibility.Visible;
        }
    }
}
