namespace MELVANOR.Hardware.MotionControl.Resources {
  [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "17.0.0.0")]
  [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
  [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
  internal class Resources {
    
    private static global::System.Resources.ResourceManager resourceMan;
    
    private static global::System.Globalization.CultureInfo resourceCulture;
    
    [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
    internal Resources() {
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Resources.ResourceManager ResourceManager {
      get {
        if (object.ReferenceEquals(resourceMan, null)) {
          global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("MELVANOR.Hardware.MotionControl.Resources.Resources", typeof(Resources).Assembly);
          resourceMan = temp;
        }
        return resourceMan;
      }
    }
    
    [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
    internal static global::System.Globalization.CultureInfo Culture {
      get {
        return resourceCulture;
      }
      set {
        resourceCulture = value;
      }
    }
    
    internal static string AC_AxisPositions {
      get {
        return ResourceManager.GetString("AC_AxisPositions", resourceCulture);
      }
    }
    
    internal static string AC_CalibrationValue {
      get {
        return ResourceManager.GetString("AC_CalibrationValue", resourceCulture);
      }
    }
    
    internal static string AC_DetectorSwing {
      get {
        return ResourceManager.GetString("AC_DetectorSwing", resourceCulture);
      }
    }
    
    internal static string AC_DetectorZ {
      get {
        return ResourceManager.GetString("AC_DetectorZ", resourceCulture);
      }
    }
    
    internal static string AC_Enable {
      get {
        return ResourceManager.GetString("AC_Enable", resourceCulture);
      }
    }
    
    internal static string AC_FixtureRotation {
      get {
        return ResourceManager.GetString("AC_FixtureRotation", resourceCulture);
      }
    }
    
    internal static string AC_Restore {
      get {
        return ResourceManager.GetString("AC_Restore", resourceCulture);
      }
    }
    
    internal static string AC_SafetyHeight {
      get {
        return ResourceManager.GetString("AC_SafetyHeight", resourceCulture);
      }
    }
    
    internal static string AC_SafetyParams {
      get {
        return ResourceManager.GetString("AC_SafetyParams", resourceCulture);
      }
    }
    
    internal static string AC_Save {
      get {
        return ResourceManager.GetString("AC_Save", resourceCulture);
      }
    }
    
    internal static string AC_SourceZ {
      get {
        return ResourceManager.GetString("AC_SourceZ", resourceCulture);
      }
    }
    
    internal static string AC_StageRotation {
      get {
        return ResourceManager.GetString("AC_StageRotation", resourceCulture);
      }
    }
    
    internal static string AC_StageX {
      get {
        return ResourceManager.GetString("AC_StageX", resourceCulture);
      }
    }
    
    internal static string AC_StageY {
      get {
        return ResourceManager.GetString("AC_StageY", resourceCulture);
      }
    }
    
    internal static string MC_Actual {
      get {
        return ResourceManager.GetString("MC_Actual", resourceCulture);
      }
    }
    
    internal static string MC_ApplyGeometry {
      get {
        return ResourceManager.GetString("MC_ApplyGeometry", resourceCulture);
      }
    }
    
    internal static string MC_Axes_Title {
      get {
        return ResourceManager.GetString("MC_Axes_Title", resourceCulture);
      }
    }
    
    internal static string MC_Axis {
      get {
        return ResourceManager.GetString("MC_Axis", resourceCulture);
      }
    }
    
    internal static string MC_AxisReset {
      get {
        return ResourceManager.GetString("MC_AxisReset", resourceCulture);
      }
    }
    
    internal static string MC_CalculateGeometry {
      get {
        return ResourceManager.GetString("MC_CalculateGeometry", resourceCulture);
      }
    }
    
    internal static string MC_CloseDoor {
      get {
        return ResourceManager.GetString("MC_CloseDoor", resourceCulture);
      }
    }
    
    internal static string MC_CopyActualToTarget {
      get {
        return ResourceManager.GetString("MC_CopyActualToTarget", resourceCulture);
      }
    }
    
    internal static string MC_Debug_Title {
      get {
        return ResourceManager.GetString("MC_Debug_Title", resourceCulture);
      }
    }
    
    internal static string MC_DebugWindow_Title {
      get {
        return ResourceManager.GetString("MC_DebugWindow_Title", resourceCulture);
      }
    }
    
    internal static string MC_DetectorZ {
      get {
        return ResourceManager.GetString("MC_DetectorZ", resourceCulture);
      }
    }
    
    internal static string MC_DetSwing {
      get {
        return ResourceManager.GetString("MC_DetSwing", resourceCulture);
      }
    }
    
    internal static string MC_DoorStatus {
      get {
        return ResourceManager.GetString("MC_DoorStatus", resourceCulture);
      }
    }
    
    internal static string MC_DoorStatus_Title {
      get {
        return ResourceManager.GetString("MC_DoorStatus_Title", resourceCulture);
      }
    }
    
    internal static string MC_FDD {
      get {
        return ResourceManager.GetString("MC_FDD", resourceCulture);
      }
    }
    
    internal static string MC_FixtureRot {
      get {
        return ResourceManager.GetString("MC_FixtureRot", resourceCulture);
      }
    }
    
    internal static string MC_FOD {
      get {
        return ResourceManager.GetString("MC_FOD", resourceCulture);
      }
    }
    
    internal static string MC_Geometry_Title {
      get {
        return ResourceManager.GetString("MC_Geometry_Title", resourceCulture);
      }
    }
    
    internal static string MC_GeometryCalcFailed {
      get {
        return ResourceManager.GetString("MC_GeometryCalcFailed", resourceCulture);
      }
    }
    
    internal static string MC_GeometryCancelled {
      get {
        return ResourceManager.GetString("MC_GeometryCancelled", resourceCulture);
      }
    }
    
    internal static string MC_GeometryConfirm {
      get {
        return ResourceManager.GetString("MC_GeometryConfirm", resourceCulture);
      }
    }
    
    internal static string MC_GeometryFillConfirm {
      get {
        return ResourceManager.GetString("MC_GeometryFillConfirm", resourceCulture);
      }
    }
    
    internal static string MC_Home {
      get {
        return ResourceManager.GetString("MC_Home", resourceCulture);
      }
    }
    
    internal static string MC_HomeConfirm {
      get {
        return ResourceManager.GetString("MC_HomeConfirm", resourceCulture);
      }
    }
    
    internal static string MC_Interlock {
      get {
        return ResourceManager.GetString("MC_Interlock", resourceCulture);
      }
    }
    
    internal static string MC_Interlocked {
      get {
        return ResourceManager.GetString("MC_Interlocked", resourceCulture);
      }
    }
    
    internal static string MC_JogSpeed_Title {
      get {
        return ResourceManager.GetString("MC_JogSpeed_Title", resourceCulture);
      }
    }
    
    internal static string MC_LinearAxes_Title {
      get {
        return ResourceManager.GetString("MC_LinearAxes_Title", resourceCulture);
      }
    }
    
    internal static string MC_Magnification {
      get {
        return ResourceManager.GetString("MC_Magnification", resourceCulture);
      }
    }
    
    internal static string MC_MotionCtrl {
      get {
        return ResourceManager.GetString("MC_MotionCtrl", resourceCulture);
      }
    }
    
    internal static string MC_Move {
      get {
        return ResourceManager.GetString("MC_Move", resourceCulture);
      }
    }
    
    internal static string MC_MoveConfirm {
      get {
        return ResourceManager.GetString("MC_MoveConfirm", resourceCulture);
      }
    }
    
    internal static string MC_NotInterlocked {
      get {
        return ResourceManager.GetString("MC_NotInterlocked", resourceCulture);
      }
    }
    
    internal static string MC_OpenDoor {
      get {
        return ResourceManager.GetString("MC_OpenDoor", resourceCulture);
      }
    }
    
    internal static string MC_Operations_Title {
      get {
        return ResourceManager.GetString("MC_Operations_Title", resourceCulture);
      }
    }
    
    internal static string MC_PlcNotConnected {
      get {
        return ResourceManager.GetString("MC_PlcNotConnected", resourceCulture);
      }
    }
    
    internal static string MC_RotaryAxes_Title {
      get {
        return ResourceManager.GetString("MC_RotaryAxes_Title", resourceCulture);
      }
    }
    
    internal static string MC_SourceZ {
      get {
        return ResourceManager.GetString("MC_SourceZ", resourceCulture);
      }
    }
    
    internal static string MC_StageRot {
      get {
        return ResourceManager.GetString("MC_StageRot", resourceCulture);
      }
    }
    
    internal static string MC_StageX {
      get {
        return ResourceManager.GetString("MC_StageX", resourceCulture);
      }
    }
    
    internal static string MC_StageY {
      get {
        return ResourceManager.GetString("MC_StageY", resourceCulture);
      }
    }
    
    internal static string MC_Stop {
      get {
        return ResourceManager.GetString("MC_Stop", resourceCulture);
      }
    }
    
    internal static string MC_StopDoor {
      get {
        return ResourceManager.GetString("MC_StopDoor", resourceCulture);
      }
    }
    
    internal static string MC_Target {
      get {
        return ResourceManager.GetString("MC_Target", resourceCulture);
      }
    }
    
    internal static string MC_TargetFDD {
      get {
        return ResourceManager.GetString("MC_TargetFDD", resourceCulture);
      }
    }
    
    internal static string MC_TargetFOD {
      get {
        return ResourceManager.GetString("MC_TargetFOD", resourceCulture);
      }
    }
  }
}
