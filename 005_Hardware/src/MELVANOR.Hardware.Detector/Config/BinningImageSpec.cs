namespace MELVANOR.Hardware.Detector.Config
{
    /// <summary>
    /// 某一 Binning 模式下的图像规格
    /// Image spec of one binning mode
    /// </summary>
    public class BinningImageSpec
    {
        /// <summary>图像宽度（像素）| Image width (pixels)</summary>
        public int ImageWidth { get; set; }

        /// <summary>图像高度（像素）| Image height (pixels)</summary>
        public int ImageHeight { get; set; }

        /// <summary>X 方向像素尺寸（mm）| Pixel pitch X (mm)</summary>
        public double PixelX { get; set; }

        /// <summary>Y 方向像素尺寸（mm）| Pixel pitch Y (mm)</summary>
        public double PixelY { get; set; }

        /// <summary>最大帧率（fps）| Maximum frame rate (fps)</summary>
        public decimal MaxFrameRate { get; set; }
    }
}
