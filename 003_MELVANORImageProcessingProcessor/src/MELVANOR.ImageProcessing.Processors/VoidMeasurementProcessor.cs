/*
 * Measures voids, meaning regions whose blurred gray level lies within [MinThreshold,
 * MaxThreshold], inside an optional polygon ROI. The ROI comes from hidden PolyCount/PolyX/PolyY
 * parameters, or covers the whole frame. The image is Gaussian-blurred, thresholded only inside
 * the ROI, optionally dilated to merge close regions and re-clipped to the ROI. Outer contours are
 * then measured. Regions below MinVoidArea are dropped, and the rest are sorted largest-first into
 * VoidRegionInfo records. The void rate (total void area over ROI pixel count) is compared with
 * VoidLimit for PASS/FAIL. All results go into OutputData, and the returned image is an unmodified
 * copy of the input.
 */
using System.Drawing;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using Serilog;
using MELVANOR.ImageProcessing.Core;
using MELVANOR.ImageProcessing.Core.Enums;

namespace MELVANOR.ImageProcessing.Processors;

public class VoidMeasurementProcessor : ImageProcessorBase
{
    private static readonly ILogger _logger = Log.ForContext<VoidMeasurementProcessor>();

    public VoidMeasurementProcessor()
    {
        Name = LocalizationHelper.GetString("VoidMeasurementProcessor_Name");
        Description = LocalizationHelper.GetString("VoidMeasurementProcessor_Description");
    }

    /// <summary>
    /// The hidden parameters register PolyCount plus 32 coordinate pairs, PolyX0..PolyX31 and
    /// PolyY0..PolyY31, all defaulting to 0. The ROI is enabled only when PolyCount is at least 3.
    /// </summary>
    protected override void InitializeParameters()
    {
        // PolyCount 標記多邊形頂點數量，>= 3 時啟用 ROI，否則（預設 0）全圖分析
        Parameters.Add("PolyCount", new ProcessorParameter("PolyCount", "PolyCount", typeof(int), 0) { IsVisible = false });

        // 32 個頂點座標參數
        for (var i = 0; i < 32; i++)
        {
            Parameters.Add($"PolyX{i}", new ProcessorParameter($"PolyX{i}", $"PolyX{i}", typeof(int), 0) { IsVisible = false });
            Parameters.Add($"PolyY{i}", new ProcessorParameter($"PolyY{i}", $"PolyY{i}", typeof(int), 0) { IsVisible = false });
        }

        // ↓↓↓ 使用者可見參數 ↓↓↓

        Parameters.Add("MinThreshold", new ProcessorParameter(
            "MinThreshold",
            LocalizationHelper.GetString("VoidMeasurementProcessor_MinThreshold"),
            typeof(int), 128, 0, 255,
            LocalizationHelper.GetString("VoidMeasurementProcessor_MinThreshold_Desc")));

        // Both threshold ends are inclusive. If MinThreshold exceeds MaxThreshold, no pixel
        // passes, giving zero voids, a rate of 0 and PASS.
        Parameters.Add("MaxThreshold", new ProcessorParameter(
            "MaxThreshold",
            LocalizationHelper.GetString("VoidMeasurementProcessor_MaxThreshold"),
            typeof(int), 255, 0, 255,
            LocalizationHelper.GetString("VoidMeasurementProcessor_MaxThreshold_Desc")));

        // This is compared with the area enclosed by each contour polygon, not with a count of its
        // pixels.
        Parameters.Add("MinVoidArea", new ProcessorParameter(
            "MinVoidArea",
            LocalizationHelper.GetString("VoidMeasurementProcessor_MinVoidArea"),
            typeof(int), 10, 1, 100000,
            LocalizationHelper.GetString("VoidMeasurementProcessor_MinVoidArea_Desc")));

        // The radius r gives a (2r+1)-square elliptical dilation kernel, and 0 disables merging.
        Parameters.Add("MergeRadius", new ProcessorParameter(
            "MergeRadius",
            LocalizationHelper.GetString("VoidMeasurementProcessor_MergeRadius"),
            typeof(int), 3, 0, 30,
            LocalizationHelper.GetString("VoidMeasurementProcessor_MergeRadius_Desc")));

        Parameters.Add("BlurSize", new ProcessorParameter(
            "BlurSize",
            LocalizationHelper.GetString("VoidMeasurementProcessor_BlurSize"),
            typeof(int), 3, 1, 31,
            LocalizationHelper.GetString("VoidMeasurementProcessor_BlurSize_Desc")));

        Parameters.Add("VoidLimit", new ProcessorParameter(
            "VoidLimit",
            LocalizationHelper.GetString("VoidMeasurementProcessor_VoidLimit"),
            typeof(double), 25.0, 0.0, 100.0,
            LocalizationHelper.GetString("VoidMeasurementProcessor_VoidLimit_Desc")));
    }

    public override Image<Gray, byte> Process(Image<Gray, byte> inputImage)
    {
        var minThreshold  = GetParameter<int>("MinThreshold");
        var maxThreshold  = GetParameter<int>("MaxThreshold");
        var minVoidArea   = GetParameter<int>("MinVoidArea");
        var mergeRadius   = GetParameter<int>("MergeRadius");
        // An even value is bumped to the next odd one (4 becomes 5) because GaussianBlur needs an
        // odd kernel size. The maximum of 31 is already odd.
        var blurSize      = GetParameter<int>("BlurSize");
        var voidLimit     = GetParameter<double>("VoidLimit");

        // 確保 blurSize 為奇數
        if (blurSize % 2 == 0) blurSize++;

        // ---- 清除上次輸出 ----
        OutputData.Clear();

        var w    = inputImage.Width;
        var h    = inputImage.Height;
        var polyCount = GetParameter<int>("PolyCount");

        Image<Gray, byte>? roiMask = null;
        Point[]?           roiPoly = null;

        // Any PolyCount below 3, including the default 0, falls to the full-image branch.
        if (polyCount >= 3)
        {
            // ---- 建立多邊形遮罩 ----
            roiPoly = new Point[polyCount];
            for (var i = 0; i < polyCount; i++)
                roiPoly[i] = new Point(
                    GetParameter<int>($"PolyX{i}"),
                    GetParameter<int>($"PolyY{i}"));

            // The new image starts at 0, and DrawContours with thickness -1 fills the polygon
            // interior with 255.
            roiMask = new Image<Gray, byte>(w, h);
            using var ptsVec = new VectorOfPoint(roiPoly);
            using var contVec = new VectorOfVectorOfPoint(ptsVec);
            CvInvoke.DrawContours(roiMask, contVec, 0, new MCvScalar(255), -1);
        }
        else
        {
            // ---- 無 ROI：全圖分析 ----
            roiMask = new Image<Gray, byte>(w, h);
            roiMask.SetValue(new Gray(255));
        }

        // 計算 ROI 面積
        var roiArea = CvInvoke.CountNonZero(roiMask);

        _logger.Debug(
            "VoidMeasurement: ROI area={Area}, Thresh=[{Min},{Max}], MergeR={MR}",
            roiArea, minThreshold, maxThreshold, mergeRadius);

        // ---- Stage 1: 高斯模糊 + 閾值分割（限制在 ROI 內） ----
        var blurred = new Image<Gray, byte>(w, h);
        CvInvoke.GaussianBlur(inputImage, blurred,
            new Size(blurSize, blurSize), 0, 0, BorderType.Reflect);

        // Pixels outside the ROI are skipped by the loop and keep the image's initial 0, so they
        // can never form voids.
        var binary = new Image<Gray, byte>(w, h);
        {
            var blurData = blurred.Data;
            var binData  = binary.Data;
            var roiData  = roiMask.Data;

            for (var y = 0; y < h; y++)
                for (var x = 0; x < w; x++)
                {
                    if (roiData[y, x, 0] == 0) continue;

                    var v = blurData[y, x, 0];
                    // For example, with [128, 255], a blurred value of 130 becomes 255 and 100
                    // becomes 0.
                    binData[y, x, 0] = (v >= minThreshold && v <= maxThreshold)
                        ? (byte)255
                        : (byte)0;
                }
        }

        // ---- Stage 2: 合併鄰近區域（MergeRadius 控制） ----
        if (mergeRadius > 0)
        {
            // For example, radius 3 gives a 7×7 ellipse. Blobs separated by gaps of roughly up to
            // twice the radius join, and every surviving region's measured area includes the
            // dilation growth.
            var ksize = mergeRadius * 2 + 1;
            using var kernel = CvInvoke.GetStructuringElement(
                ElementShape.Ellipse, new Size(ksize, ksize), new Point(-1, -1));

            CvInvoke.Dilate(binary, binary, kernel,
                new Point(-1, -1), 1, BorderType.Reflect, new MCvScalar(0));

            // 合併後再次套用 ROI
            CvInvoke.BitwiseAnd(binary, roiMask, binary);
        }

        // ---- Stage 3: 輪廓偵測 ----
        using var contours = new VectorOfVectorOfPoint();
        using var hierarchy = new Mat();

        // External retrieval keeps only outer outlines, so holes inside a region are neither
        // separate voids nor subtracted from its area.
        CvInvoke.FindContours(binary, contours, hierarchy,
            RetrType.External, ChainApproxMethod.ChainApproxSimple);

        var voids = new List<VoidRegionInfo>();
        var totalVoidArea = 0;

        for (var i = 0; i < contours.Size; i++)
        {
            var area = CvInvoke.ContourArea(contours[i]);
            if (area < minVoidArea) continue;

            var moments = CvInvoke.Moments(contours[i]);
            // M00 is the centroid denominator, so tiny or degenerate contours are skipped before
            // dividing.
            if (moments.M00 < 1) continue;

            var cx = moments.M10 / moments.M00;
            var cy = moments.M01 / moments.M00;
            // The total sums rounded areas (12.6 becomes 13), while AreaPercent uses the unrounded
            // area.
            var areaInt = (int)Math.Round(area);
            totalVoidArea += areaInt;

            // Index is provisional here and gets rewritten after the sort.
            voids.Add(new VoidRegionInfo
            {
                Index        = voids.Count + 1,
                CenterX      = cx,
                CenterY      = cy,
                Area         = areaInt,
                AreaPercent  = roiArea > 0 ? (area / roiArea * 100.0) : 0,
                BoundingBox  = CvInvoke.BoundingRectangle(contours[i]),
                ContourPoints = contours[i].ToArray()
            });
        }

        // 按 Void Area 降序排序
        voids.Sort((a, b) => b.Area.CompareTo(a.Area));
        // After the descending sort, Index 1 is the largest void, matching the VoidRegionInfo
        // ordering.
        for (var i = 0; i < voids.Count; i++)
            voids[i].Index = i + 1;

        // ---- 統計 ----
        var voidRate = roiArea > 0 ? ((double)totalVoidArea / roiArea * 100.0) : 0;
        var classification = voidRate <= voidLimit ? "PASS" : "FAIL";
        // The sort puts the largest area at position 0.
        var maxVoidArea = voids.Count > 0 ? voids[0].Area : 0;

        _logger.Information(
            "VoidMeasurement: VoidRate={Rate:F1}%, Voids={Count}, MaxArea={Max}, {Class}",
            voidRate, voids.Count, maxVoidArea, classification);

        // ---- 輸出資料 ----
        OutputData["VoidMeasurementResult"] = true;
        // RoiPoints stays null when no polygon was used, which lets consumers tell full-frame runs
        // apart.
        OutputData["RoiArea"]               = roiArea;
        OutputData["RoiPoints"]             = roiPoly;
        OutputData["TotalVoidArea"]         = totalVoidArea;
        OutputData["VoidRate"]              = voidRate;
        OutputData["VoidLimit"]             = voidLimit;
        OutputData["VoidCount"]             = voids.Count;
        OutputData["MaxVoidArea"]           = maxVoidArea;
        OutputData["Classification"]        = classification;
        OutputData["Voids"]                 = voids;
        OutputData["ResultText"]            = $"Void: {voidRate:F1}% | {classification} | {voids.Count} voids | ROI: {roiArea}px";

        // ---- 清理暫存影像 ----
        blurred.Dispose();
        // The measurements live only in OutputData. The returned clone carries no drawing, and the
        // caller owns it.
        binary.Dispose();
        roiMask.Dispose();

        // 回傳原圖副本
        return inputImage.Clone();
    }
}

/// <summary>
/// Single void region info with detailed measurements
/// </summary>
public class VoidRegionInfo
{
    /// <summary>Void 編號（1-based, 依面積降序排列）</summary>
    public int Index { get; set; }

    /// <summary>質心 X</summary>
    public double CenterX { get; set; }

    /// <summary>質心 Y</summary>
    public double CenterY { get; set; }

    /// <summary>像素面積</summary>
    public int Area { get; set; }

    /// <summary>佔 ROI 面積百分比（%）</summary>
    public double AreaPercent { get; set; }

    /// <summary>外接矩形（像素座標）</summary>
    public Rectangle BoundingBox { get; set; }

    /// <summary>輪廓點組</summary>
    public Point[] ContourPoints { get; set; } = Array.Empty<Point>();
}
