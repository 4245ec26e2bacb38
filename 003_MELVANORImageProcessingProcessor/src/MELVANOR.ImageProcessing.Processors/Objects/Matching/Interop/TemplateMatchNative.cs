/*
 * Declares cdecl P/Invoke bindings to a native template-matching library and the result struct it
 * fills. Callers obtain an opaque handle from TM_Create and pass it to every other call. They
 * teach it a template from a pixel buffer or a file, or load a saved model, then run TM_Match and
 * finally free the handle with TM_Destroy.
 */
using System;
using System.Runtime.InteropServices;

namespace MELVANOR.ImageProcessing.Processors;

// 匹配结果结构体 (必须和 C++ 的 TM_Result 布局完全一致)
[StructLayout(LayoutKind.Sequential)]
public struct TM_Result
{
    public double CenterX;
    public double CenterY;
    public double Angle;
    public double Score;
    public double LtX, LtY;
    public double RtX, RtY;
    public double RbX, RbY;
    public double LbX, LbY;
}

public static class TemplateMatchNative
{
    /// <summary>
    /// The loader resolves this name when a binding is first called; if the library cannot be
    /// found, that call throws DllNotFoundException.
    /// </summary>
    private const string DllName = "TemplateMatchLib.dll";

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern IntPtr TM_Create();

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern void TM_Destroy(IntPtr handle);

    /// <summary>
    /// The image pointer is read by native code, so its buffer must stay pinned or unmanaged until
    /// the call returns.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TM_LearnPattern(IntPtr handle, IntPtr templateData, int width, int height, int step);

    /// <summary>
    /// LPStr sends the path as ANSI bytes, so characters outside the system code page may not
    /// survive marshalling.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int TM_LearnPatternFromFile(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string filePath);

    /// <summary>
    /// The caller allocates results; because of [Out], the native writes are copied back into that
    /// array after the call.
    /// </summary>
    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TM_Match(
        IntPtr handle,
        IntPtr srcData,
        int srcWidth,
        int srcHeight,
        int srcStep,
        ref TM_Params param,
        [Out] TM_Result[] results,
        int maxResults);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern double TM_GetLastMatchTime(IntPtr handle);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl)]
    public static extern int TM_GetTemplateInfo(IntPtr handle, out int width, out int height, out int pyramidLayers);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int TM_SaveModel(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string filePath);

    [DllImport(DllName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    public static extern int TM_LoadModel(IntPtr handle, [MarshalAs(UnmanagedType.LPStr)] string filePath);

}
