/*
 * Declares the native acquisition library's entry points, its return codes, flag constants and
 * callback delegate types, plus the Win32 event calls that let a callback signal a waiting thread.
 * The signatures suggest a call order: Acquisition_GetNextSensor fills a descriptor handle,
 * Acquisition_GetConfiguration reports the frame geometry, destination buffers and callbacks are
 * registered, then an acquisition starts. Every xisl.dll call except Acquisition_CloseAll,
 * Acquisition_CreateGainMap and Acquisition_CreatePixelMap takes that descriptor. Each
 * declaration's calling convention must match the native export; on 32-bit processes a mismatch
 * corrupts the stack.
 */
using System.Runtime.InteropServices;

namespace MELVANOR.Hardware.Detector.Implementations
{
    /// <summary>
    /// XISL SDK API — P/Invoke wrapper over xisl.dll
    /// </summary>
    public static class XISLApi
    {
        // ── Constants ─────────────────────────────────────────────────────────────
        public const int HIS_SEQ_CONTINUOUS  = 256;
        /// <summary>
        /// The HIS_SEQ values are sequence options. They are plain ints, unlike the uint ACQ flags
        /// below.
        /// </summary>
        public const int HIS_SEQ_ONE_BUFFER  = 2;
        /// <summary>
        /// Each ACQ flag is a distinct single bit, so they can be combined with |; for example,
        /// ACQ_OFFSET | ACQ_GAIN gives 0x06.
        /// </summary>
        public const uint ACQ_CONT    = 0x01;
        public const uint ACQ_OFFSET  = 0x02;
        public const uint ACQ_GAIN    = 0x04;
        public const uint ACQ_SNAP    = 0x08;
        /// <summary>
        /// WaitForSingleObject returns this value when the handle is signalled. Any other return
        /// means a timeout or a failure.
        /// </summary>
        public const uint WAIT_OBJECT_0 = 0x00000000;
        /// <summary>
        /// Passed as dwMilliseconds, this makes WaitForSingleObject block with no timeout.
        /// </summary>
        public const uint INFINITE      = 0xFFFFFFFF;
        public const int HIS_SYNCMODE_INTERNAL_TIMER = 2;

        // ── Callback delegates ────────────────────────────────────────────────────
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EndFrameCallback(IntPtr hAcqDesc);

        /// <summary>
        /// Both callbacks take only the descriptor handle. A delegate instance passed to native
        /// code must stay referenced from managed code while the library may call it, or the
        /// garbage collector can free it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EndAcqCallback(IntPtr hAcqDesc);

        // ── Return codes ──────────────────────────────────────────────────────────
        public enum HIS_RETURN
        {
            /// <summary>
            /// Callers compare results against HIS_ALL_OK. A native code with no listed member
            /// still converts to this enum, as an unnamed value.
            /// </summary>
            HIS_ALL_OK           =  0,
            /// <summary>
            /// This is the only negative member.
            /// </summary>
            HIS_Init             = -1,
            HIS_ERROR_MEMORY     =  1,
            HIS_ERROR_BOARDINIT  =  2,
            HIS_ERROR_NOBOARD    =  3,
            HIS_ERROR_NOCAMERA   =  4,
            HIS_ERROR_TIMEOUT    =  5,
            HIS_ERROR_INVALIDPARAM = 6,
            HIS_ERROR_ABORT      =  7
        }

        // ── Win32 event API ───────────────────────────────────────────────────────
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateEvent(IntPtr lpEventAttributes, bool bManualReset, bool bInitialState, string? lpName);

        /// <summary>
        /// Signals an event from CreateEvent, which releases a thread blocked in
        /// WaitForSingleObject on the same handle.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern bool SetEvent(IntPtr hEvent);

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a wait failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        /// <summary>
        /// Each handle returned by CreateEvent needs one CloseHandle call to release it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr hObject);

        // ── XISL.DLL API ──────────────────────────────────────────────────────────

        [DllImport("xisl.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern HIS_RETURN Acquisition_GetNextSensor(ref IntPtr pAcqDesc, ref IntPtr hWnd);

        /// <summary>
        /// All ten values come back through out parameters. The rows and columns it reports are the
        /// dimensions that Acquisition_DefineDestBuffers and the offset and gain calls take.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_GetConfiguration(
            IntPtr hAcqDesc,
            out uint dwFrames,
            out uint dwRows,
            out uint dwColumns,
            out uint dwDataType,
            out uint dwSortFlags,
            out int iIRQFlags,
            out uint dwAcqType,
            out uint dwSystemID,
            out uint dwSyncMode,
            out uint dwHwAccess);

        /// <summary>
        /// This returns a pointer, and the caller must read the data through it.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_GetAcqData(IntPtr hAcqDesc, out IntPtr vpAcqData);

        /// <summary>
        /// The value is passed by reference as a single 32-bit word.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetAcqData(IntPtr hAcqDesc, ref uint dwAcqData);

        /// <summary>
        /// The buffer must hold iFrames × dwRows × dwColumns pixels; for example, 2 frames of 1024
        /// × 1024 is 2,097,152 pixels. It must stay valid while the library writes into it.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_DefineDestBuffers(
            IntPtr hAcqDesc, IntPtr pBuffer, int iFrames, uint dwRows, uint dwColumns);

        /// <summary>
        /// Registers the callback delegates; either one may be null.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern HIS_RETURN Acquisition_SetCallbacksAndMessages(
            IntPtr pAcqDesc,
            IntPtr hWnd,
            uint dwErrorMsg,
            uint dwLoosingFramesMsg,
            EndFrameCallback? lpfnEndFrameCallback,
            EndAcqCallback?   lpfnEndAcqCallback);

        /// <summary>
        /// This takes no descriptor, so it acts on the library as a whole.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_CloseAll();

        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetCameraBinningMode(IntPtr hAcqDesc, uint wMode);

        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetCameraGain(IntPtr hAcqDesc, uint wMode);

        /// <summary>
        /// Because the parameter is ref, native code can read and also write back the caller's
        /// value.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetTimerSync(IntPtr hAcqDesc, ref uint wMode);

        /// <summary>
        /// HIS_SYNCMODE_INTERNAL_TIMER is the sync-mode constant declared in this class.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetFrameSyncMode(IntPtr hAcqDesc, uint dwMode);

        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_SetCameraTriggerMode(IntPtr hAcqDesc, uint dwMode);

        /// <summary>
        /// The three correction pointers pass as raw addresses. The memory behind them must stay
        /// allocated or pinned for as long as the library reads it.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_Acquire_Image(
            IntPtr hAcqDesc,
            uint dwFrames,
            uint dwSkipFrms,
            uint dwOpt,
            IntPtr pwOffsetData,
            IntPtr pdwGainData,
            IntPtr pdwPxlCorrList);

        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_Abort(IntPtr hAcqDesc);

        /// <summary>
        /// Both frame counters come back through out parameters.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_GetActFrame(IntPtr hAcqDesc, out uint dwActFrame, out uint dwSecFrame);

        /// <summary>
        /// pOffsetData receives nRows × nCols values from nFrames captures.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_Acquire_OffsetImage(
            IntPtr hAcqDesc, IntPtr pOffsetData, uint nRows, uint nCols, uint nFrames);

        /// <summary>
        /// This takes offset data as input, so an offset image has to exist before the gain image
        /// is acquired.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_Acquire_GainImage(
            IntPtr hAcqDesc, IntPtr pOffsetData, IntPtr pGainData, uint nRows, uint nCols, uint nFrames);

        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_CreateGainMap(
            IntPtr pGainData, IntPtr pGainAVG, int nCount, int nFrame);

        /// <summary>
        /// nCorrListSize is ref, so native code reads the caller's size and can update it.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_CreatePixelMap(
            IntPtr pData, int nDataRows, int nDataColumns, IntPtr pCorrList, ref int nCorrListSize);

        /// <summary>
        /// Takes only the descriptor.
        /// </summary>
        [DllImport("xisl.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern HIS_RETURN Acquisition_Reset_OnboardOptions(IntPtr hAcqDesc);

        // ── VarexDetDll.dll API ───────────────────────────────────────────────────
        [DllImport("VarexDetDll.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int DoDetInit(ref IntPtr hAcqDesc);
    }
}
