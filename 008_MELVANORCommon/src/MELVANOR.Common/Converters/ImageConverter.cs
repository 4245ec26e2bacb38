using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace MELVANOR.Common.Converters
{
    /// <summary>
    /// 16位灰度图转 BitmapSource 工具类
    /// 使用 Emgu.CV 实现高性能图像处理
    /// </summary>
    public static class ImageConverter
    {
        /// <summary>
        /// 将16位无符号灰度数组转换为 WPF BitmapSource
        /// 核心处理流程：16位灰度 → 归一化 → 转换为8位灰度 → 转换为 BGR → BitmapSource
        /// </summary>
        /// <param name="data">16位无符号整数数组，大小应为 width * height</param>
        /// <param name="width">图像宽度</param>
        /// <param name="height">图像高度</param>
        /// <returns>WPF BitmapSource 对象</returns>
        /// <exception cref="ArgumentNullException">当 data 为 null 时抛出</exception>
        /// <exception cref="ArgumentException">当尺寸无效时抛出</exception>
        public static BitmapSource ConvertGray16ToBitmapSource(ushort[] data, int width, int height)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            if (width <= 0 || height <= 0)
                throw new ArgumentException("图像尺寸无效");

            // 1. 创建 16 位灰度 Mat（CV_16UC1）
            using Mat mat = new Mat(height, width, DepthType.Cv16U, 1);
            // Sizes are computed in long so width * height * 2 cannot overflow int. The copy never
            // exceeds the Mat buffer and takes at most what data holds.
            unsafe
            {
                // 直接使用指针进行快速内存复制（不超过 Mat 缓冲区大小）
                long matBytes = (long)width * height * 2;
                long totalBytes = Math.Min((long)data.Length * 2, matBytes);
                fixed (ushort* ptr = data)
                {
                    System.Buffer.MemoryCopy(ptr, mat.DataPointer.ToPointer(), matBytes, totalBytes);
                }
            }

            // 2. 灰度归一化（显示增强）
            using Mat normalized = new Mat();
            // MinMax stretches the darkest pixel to 0 and the brightest to 255. For example, with
            // values from 1000 to 5000, a pixel of 3000 becomes about 128.
            CvInvoke.Normalize(mat, normalized, 0, 255, NormType.MinMax, DepthType.Cv8U);

            // 3. 灰度转 BGR
            using Mat bgrMat = new Mat();
            // Converting to three channels makes MatToBitmapSource choose Bgr24.
            CvInvoke.CvtColor(normalized, bgrMat, ColorConversion.Gray2Bgr);

            // 4. 转换为 BitmapSource
            return MatToBitmapSource(bgrMat);
        }
        #region 私有方法

        /// <summary>
        /// Mat 转 WPF BitmapSource
        /// </summary>
        private static BitmapSource MatToBitmapSource(Mat mat)
        {
            int width = mat.Width;
            int height = mat.Height;
            int channels = mat.NumberOfChannels;
            // Step can include row padding, so the buffer is height * Step, and the same stride is
            // passed to BitmapSource.Create.
            int stride = mat.Step;

            // 复制数据到 byte 数组
            byte[] pixelData = new byte[height * stride];
            // Pixels are copied into a managed array before the caller's using statements dispose
            // the Mats.
            Marshal.Copy(mat.DataPointer, pixelData, 0, pixelData.Length);

            // 确定像素格式（3通道用 Bgr24，否则用 8位灰度）
            PixelFormat format = channels == 3 ? PixelFormats.Bgr24 : PixelFormats.Gray8;

            // At 96 DPI, one pixel equals one WPF device-independent unit.
            return BitmapSource.Create(
                width, height,
                96, 96,
                format,
                null,
                pixelData,
                stride);
        }
        #endregion
    }
}
