using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    /// <summary>
    /// Nhóm hiển thị cho khoảng cách điểm-đường:
    /// MainLine (đường cố định đã biết), ExtLine (nếu foot ngoài A/B), PerpLine (perpendicular),
    /// FootDot (hình chiếu vuông góc), Label nhão khoảng cách.
    /// </summary>
    public class PointToLineGroup
    {
        // 3 điểm chính (hiển thị nhỏ, không resize, không lưu)
        public Ellipse DotL1 { get; set; }  // Điểm đầu đường
        public Ellipse DotL2 { get; set; }  // Điểm cuối đường
        public Ellipse DotP { get; set; }   // Điểm tự do (màu khác)

        // 3 đường nối
        public Line MainLine { get; set; }   // L1-L2 (tím đậm)
        public Line ExtLine { get; set; }    // đường nối kéo dài khi foot ngoài L1-L2 (tím nhạt)
        public Line PerpLine { get; set; }   // P-footPoint (vàng, độ dày 2)

        // Điểm hình chiếu
        public Ellipse FootDot { get; set; } // Chấm xanh foot point

        public TextBlock Label { get; set; }

        // Toạ độ 3 điểm
        public Point L1 { get; set; }
        public Point L2 { get; set; }
        public Point P { get; set; }

        /// <summary>
        /// Perpendicular distance to the infinite line through L1 and L2, from the cross product
        /// over length. L1 (0,0), L2 (10,0), P (3,4) gives 40/10 = 4. A line under 0.001 long
        /// returns 0.
        /// </summary>
        public double Distance
        {
            get
            {
                double dx = L2.X - L1.X;
                double dy = L2.Y - L1.Y;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len < 0.001) return 0;
                return Math.Abs(dx * (L1.Y - P.Y) - dy * (L1.X - P.X)) / len;
            }
        }

        /// <summary>Toạ độ chân đường vuông góc (foot point).</summary>
        public Point FootPoint
        {
            get
            {
                double dx = L2.X - L1.X;
                double dy = L2.Y - L1.Y;
                double lenSq = dx * dx + dy * dy;
                if (lenSq < 0.001) return L1;
                double t = ((P.X - L1.X) * dx + (P.Y - L1.Y) * dy) / lenSq;
                return new Point(L1.X + t * dx, L1.Y + t * dy);
            }
        }

        public void UpdateVisuals(string distanceText)
        {
            double dx = L2.X - L1.X;
            double dy = L2.Y - L1.Y;
            double lenSq = dx * dx + dy * dy;
            // Recomputes the same t as FootPoint, with 0 for degenerate lines, to decide on the
            // extension line; the two formulas must stay in step.
            double t = lenSq < 0.001 ? 0 : ((P.X - L1.X) * dx + (P.Y - L1.Y) * dy) / lenSq;
            Point foot = FootPoint;

            // MainLine
            MainLine.X1 = L1.X; MainLine.Y1 = L1.Y;
            MainLine.X2 = L2.X; MainLine.Y2 = L2.Y;
            MainLine.Visibility = Visibility.Visible;

            // ExtLine: chỉ hiện khi foot ngoài đoạn [0,1]
            if (t < 0)
            {
                // foot ngoài L1: kéo từ foot → L1
                ExtLine.X1 = foot.X; ExtLine.Y1 = foot.Y;
                ExtLine.X2 = L1.X; ExtLine.Y2 = L1.Y;
                ExtLine.Visibility = Visibility.Visible;
            }
            else if (t > 1)
            {
                // foot ngoài L2: kéo từ L2 → foot
                ExtLine.X1 = L2.X; ExtLine.Y1 = L2.Y;
                ExtLine.X2 = foot.X; ExtLine.Y2 = foot.Y;
                ExtLine.Visibility = Visibility.Visible;
            }
            else
            {
                ExtLine.Visibility = Visibility.Collapsed;
            }

            // PerpLine: từ P đến foot
            PerpLine.X1 = P.X; PerpLine.Y1 = P.Y;
            PerpLine.X2 = foot.X; PerpLine.Y2 = foot.Y;
            PerpLine.Visibility = Visibility.Visible;

            // FootDot
            Canvas.SetLeft(FootDot, foot.X - FootDot.Width / 2);
            Canvas.SetTop(FootDot, foot.Y - FootDot.Height / 2);
            FootDot.Visibility = Visibility.Visible;

            // Label
            Label.Text = distanceText ?? $"{Distance:F2} px";
            Canvas.SetLeft(Label, (P.X + foot.X) / 2 + 8);
            Canvas.SetTop(Label, (P.Y + foot.Y) / 2 - 18);
            Label.Visibility = Visibility.Visible;
        }

        public void UpdateVisuals() => UpdateVisuals(null);
    }
}
