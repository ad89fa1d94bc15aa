namespace MELVANOR.ImageProcessing.RoiControl.Models
{
    /// <summary>
    /// None marks regions only; the other modes measure points or point-to-line distance.
    /// </summary>
    public enum MeasureMode
    {
        None,           // 無量測，僅 ROI 標註
        PointDistance,  // 點-點距離
        PointToLine     // 點-到 fit line 的垂直距離
    }
}
