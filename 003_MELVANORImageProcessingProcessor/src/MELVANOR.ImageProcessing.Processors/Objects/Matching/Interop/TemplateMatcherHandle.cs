/*
 * Wraps a native template-matching instance in a managed object. The constructor obtains a handle,
 * and every method checks that the object is not disposed before passing the handle to a
 * TemplateMatchNative call. Native calls that return 0 are reported as true. Dispose or the
 * finalizer destroys the handle once, and TM_Params is laid out sequentially so it can be passed
 * by reference to the matching call.
 */
using System.Runtime.InteropServices;

namespace MELVANOR.ImageProcessing.Processors;

/// <summary>
/// 参数结构体（与 C++ TM_Params 一致）
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct TM_Params
{
    public double Score;                   // 匹配得分阈值 0~1
    public double ToleranceAngle;          // 角度搜索范围 0~180
    public double MaxOverlap;              // 重叠度阈值 0~1
    public int MaxCount;                   // 最大匹配数
    public int MinReduceArea;              // 最小搜索区域 64~4096
    public int UseSIMD;                    // 0=关闭 1=开启
    public int UseSubPixel;                // 0=关闭 1=开启

    /// <summary>
    /// These values equal the defaults that RotatedTemplateMatchingProcessor registers for its
    /// matching parameters.
    /// </summary>
    public static TM_Params Default => new()
    {
        Score = 0.75,
        ToleranceAngle = 0.0,
        MaxOverlap = 0.3,
        MaxCount = 1,
        MinReduceArea = 256,
        UseSIMD = 1,
        UseSubPixel = 0
    };
}

/// <summary>
/// 托管侧 TemplateMatcher 包装类（IDisposable + RAII）
/// </summary>
public sealed class TemplateMatcherHandle : IDisposable
{
    /// <summary>
    /// Set to zero once destroyed, so destruction is never repeated.
    /// </summary>
    private IntPtr _handle;
    private bool _disposed;

    public TemplateMatcherHandle()
    {
        _handle = TemplateMatchNative.TM_Create();
        if (_handle == IntPtr.Zero)
            throw new InvalidOperationException("Failed to create TemplateMatcher instance");
    }

    /// <summary>
    /// 从文件学习模板
    /// </summary>
    public bool LearnPatternFromFile(string filePath)
    {
        ThrowIfDisposed();
        return TemplateMatchNative.TM_LearnPatternFromFile(_handle, filePath) == 0;
    }

    /// <summary>
    /// 从内存（灰度8bit）学习模板
    /// </summary>
    public bool LearnPattern(IntPtr data, int width, int height, int step)
    {
        ThrowIfDisposed();
        return TemplateMatchNative.TM_LearnPattern(_handle, data, width, height, step) == 0;
    }

    /// <summary>
    /// 在源图像中搜索匹配目标
    /// </summary>
    public TM_Result[] Match(IntPtr srcData, int srcWidth, int srcHeight, int srcStep, TM_Params param)
    {
        ThrowIfDisposed();
        // MaxCount sizes the buffer and is also passed as its capacity, so the native call fills
        // at most that many results.
        var results = new TM_Result[param.MaxCount];
        int n = TemplateMatchNative.TM_Match(_handle, srcData, srcWidth, srcHeight, srcStep,
                                              ref param, results, param.MaxCount);
        // A count of zero or less yields an empty array; with MaxCount 5 and 2 matches, the array
        // is trimmed to length 2.
        if (n <= 0) return Array.Empty<TM_Result>();
        if (n < results.Length) Array.Resize(ref results, n);
        return results;
    }

    /// <summary>
    /// 获取上次匹配耗时（毫秒）
    /// </summary>
    public double LastMatchTime
    {
        get
        {
            ThrowIfDisposed();
            return TemplateMatchNative.TM_GetLastMatchTime(_handle);
        }
    }

    /// <summary>
    /// 获取已学习模板的信息
    /// </summary>
    public bool GetTemplateInfo(out int width, out int height, out int pyramidLayers)
    {
        ThrowIfDisposed();
        return TemplateMatchNative.TM_GetTemplateInfo(_handle, out width, out height, out pyramidLayers) == 0;
    }

    /// <summary>
    /// 保存模型到文件
    /// </summary>
    public bool SaveModel(string filePath)
    {
        ThrowIfDisposed();
        return TemplateMatchNative.TM_SaveModel(_handle, filePath) == 0;
    }

    /// <summary>
    /// 从文件加载模型
    /// </summary>
    public bool LoadModel(string filePath)
    {
        ThrowIfDisposed();
        return TemplateMatchNative.TM_LoadModel(_handle, filePath) == 0;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(TemplateMatcherHandle));
    }

    public void Dispose()
    {
        // Calls after the first do nothing.
        if (!_disposed)
        {
            if (_handle != IntPtr.Zero)
            {
                TemplateMatchNative.TM_Destroy(_handle);
                _handle = IntPtr.Zero;
            }
            _disposed = true;
        }
    }

    ~TemplateMatcherHandle()
    {
        // Releases the native instance if Dispose was never called.
        Dispose();
    }
}
