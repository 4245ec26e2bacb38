namespace MELVANOR.Hardware.Detector.Resources {

    /// A strongly-typed resource class, for looking up localized strings, etc.
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "18.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {

        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }

        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MELVANOR.Hardware.Detector.Resources.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }

        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 应用参数.
        /// </summary>
        internal static string Detector_ApplyParametersButton {
            get {
                return ResourceManager.GetString("Detector_ApplyParametersButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 帧均:.
        /// </summary>
        internal static string Detector_AvgFramesLabel {
            get {
                return ResourceManager.GetString("Detector_AvgFramesLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 坏像素校正.
        /// </summary>
        internal static string Detector_BadPixelCorrectionButton {
            get {
                return ResourceManager.GetString("Detector_BadPixelCorrectionButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 分辨率:.
        /// </summary>
        internal static string Detector_BinningLabel {
            get {
                return ResourceManager.GetString("Detector_BinningLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 探测器配置.
        /// </summary>
        internal static string Detector_ConfigWindowTitle {
            get {
                return ResourceManager.GetString("Detector_ConfigWindowTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 连接.
        /// </summary>
        internal static string Detector_ConnectButton {
            get {
                return ResourceManager.GetString("Detector_ConnectButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 已连接.
        /// </summary>
        internal static string Detector_Connected {
            get {
                return ResourceManager.GetString("Detector_Connected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 连接失败.
        /// </summary>
        internal static string Detector_ConnectFailed {
            get {
                return ResourceManager.GetString("Detector_ConnectFailed", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 探测器连接成功.
        /// </summary>
        internal static string Detector_ConnectSuccess {
            get {
                return ResourceManager.GetString("Detector_ConnectSuccess", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 暗场校正.
        /// </summary>
        internal static string Detector_DarkCorrectionButton {
            get {
                return ResourceManager.GetString("Detector_DarkCorrectionButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 断开.
        /// </summary>
        internal static string Detector_DisconnectButton {
            get {
                return ResourceManager.GetString("Detector_DisconnectButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 已断开.
        /// </summary>
        internal static string Detector_Disconnected {
            get {
                return ResourceManager.GetString("Detector_Disconnected", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 探测器已断开.
        /// </summary>
        internal static string Detector_DisconnectSuccess {
            get {
                return ResourceManager.GetString("Detector_DisconnectSuccess", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 帧率:.
        /// </summary>
        internal static string Detector_FrameRateLabel {
            get {
                return ResourceManager.GetString("Detector_FrameRateLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 探测器图像.
        /// </summary>
        internal static string Detector_ImageWindowTitle {
            get {
                return ResourceManager.GetString("Detector_ImageWindowTitle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 亮场校正.
        /// </summary>
        internal static string Detector_LightCorrectionButton {
            get {
                return ResourceManager.GetString("Detector_LightCorrectionButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 型号:.
        /// </summary>
        internal static string Detector_ModelLabel {
            get {
                return ResourceManager.GetString("Detector_ModelLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 像素尺寸:.
        /// </summary>
        internal static string Detector_PixelSizeLabel {
            get {
                return ResourceManager.GetString("Detector_PixelSizeLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 像素尺寸:.
        /// </summary>
        internal static string Detector_ResolutionLabel {
            get {
                return ResourceManager.GetString("Detector_ResolutionLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 感光度:.
        /// </summary>
        internal static string Detector_SensitivityLabel {
            get {
                return ResourceManager.GetString("Detector_SensitivityLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 单帧采集.
        /// </summary>
        internal static string Detector_SingleFrameButton {
            get {
                return ResourceManager.GetString("Detector_SingleFrameButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 开始采集.
        /// </summary>
        internal static string Detector_StartAcquisitionButton {
            get {
                return ResourceManager.GetString("Detector_StartAcquisitionButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 采集中.
        /// </summary>
        internal static string Detector_Status_Acquiring {
            get {
                return ResourceManager.GetString("Detector_Status_Acquiring", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 空闲.
        /// </summary>
        internal static string Detector_StatusIdle {
            get {
                return ResourceManager.GetString("Detector_StatusIdle", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 状态:.
        /// </summary>
        internal static string Detector_StatusLabel {
            get {
                return ResourceManager.GetString("Detector_StatusLabel", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 停止采集.
        /// </summary>
        internal static string Detector_StopAcquisitionButton {
            get {
                return ResourceManager.GetString("Detector_StopAcquisitionButton", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 探测器.
        /// </summary>
        internal static string Detector_Title {
            get {
                return ResourceManager.GetString("Detector_Title", resourceCulture);
            }
        }

        /// <summary>
        ///   Looks up a localized string similar to 设备类型:.
        /// </summary>
        internal static string Detector_TypeLabel {
            get {
                return ResourceManager.GetString("Detector_TypeLabel", resourceCulture);
            }
        }
    }
}
