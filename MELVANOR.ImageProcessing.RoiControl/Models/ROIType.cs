/*
 * Lists the ROI shape kinds; Polygon is the single kind defined.
 */
namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    public enum ROIType
    {
        Polygon,
    }
}
