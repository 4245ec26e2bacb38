/*
 * Holds the PLC signal names that motion control code uses to address the global linkage and
 * joystick switches, seven motion axes, the safety door and axis reset. Each value is "MC_"
 * followed by the member's own name, which makes a name easy to trace from code to PLC and back.
 * Because these are const strings, C# copies their values into any assembly that uses them at
 * build time, so renaming a value means rebuilding those callers too.
 */
namespace MELVANOR.Hardware.MotionControl.Config;

/// <summary>
/// PLC 信号名称映射
/// </summary>
public static class MotionSignalNames
{
    #region 全局信号

    /// <summary>源-探距联动使能</summary>
    public const string SourceDetZ_Linkage_Enable = "MC_SourceDetZ_Linkage_Enable";

    /// <summary>虚拟摇杆使能</summary>
    public const string VirtualJoystick_Enable = "MC_VirtualJoystick_Enable";

    /// <summary>摇杆激活状态</summary>
    public const string Joystick_Active = "MC_Joystick_Active";

    #endregion

    #region 源Z轴

    /// <summary>
    /// Each axis group below lists the same seven signals in the same order: readback, target,
    /// speed, positive jog, negative jog, home and stop. A new axis should follow this order so the
    /// groups stay parallel.
    /// </summary>
    public const string SourceZ_Pos = "MC_SourceZ_Pos";
    public const string SourceZ_Target = "MC_SourceZ_Target";
    public const string SourceZ_Speed = "MC_SourceZ_Speed";
    public const string SourceZ_JogPos = "MC_SourceZ_JogPos";
    public const string SourceZ_JogNeg = "MC_SourceZ_JogNeg";
    public const string SourceZ_Home = "MC_SourceZ_Home";
    public const string SourceZ_Stop = "MC_SourceZ_Stop";

    #endregion

    #region 探测器Z轴

    /// <summary>
    /// Detector Z repeats the source Z set with only the axis prefix changed.
    /// </summary>
    public const string DetZ_Pos = "MC_DetZ_Pos";
    public const string DetZ_Target = "MC_DetZ_Target";
    public const string DetZ_Speed = "MC_DetZ_Speed";
    public const string DetZ_JogPos = "MC_DetZ_JogPos";
    public const string DetZ_JogNeg = "MC_DetZ_JogNeg";
    public const string DetZ_Home = "MC_DetZ_Home";
    public const string DetZ_Stop = "MC_DetZ_Stop";

    #endregion

    #region 台面X轴

    /// <summary>
    /// The two stage axes use the same _Pos readback name as the Z axes.
    /// </summary>
    public const string StageX_Pos = "MC_StageX_Pos";
    public const string StageX_Target = "MC_StageX_Target";
    public const string StageX_Speed = "MC_StageX_Speed";
    public const string StageX_JogPos = "MC_StageX_JogPos";
    public const string StageX_JogNeg = "MC_StageX_JogNeg";
    public const string StageX_Home = "MC_StageX_Home";
    public const string StageX_Stop = "MC_StageX_Stop";

    #endregion

    #region 台面Y轴

    public const string StageY_Pos = "MC_StageY_Pos";
    public const string StageY_Target = "MC_StageY_Target";
    public const string StageY_Speed = "MC_StageY_Speed";
    public const string StageY_JogPos = "MC_StageY_JogPos";
    public const string StageY_JogNeg = "MC_StageY_JogNeg";
    public const string StageY_Home = "MC_StageY_Home";
    public const string StageY_Stop = "MC_StageY_Stop";

    #endregion

    #region 探测器转动轴

    /// <summary>
    /// From this group on, the rotary axes name their readback _Angle, where the linear axes above
    /// use _Pos. The other six suffixes stay the same.
    /// </summary>
    public const string DetSwing_Angle = "MC_DetSwing_Angle";
    public const string DetSwing_Target = "MC_DetSwing_Target";
    public const string DetSwing_Speed = "MC_DetSwing_Speed";
    public const string DetSwing_JogPos = "MC_DetSwing_JogPos";
    public const string DetSwing_JogNeg = "MC_DetSwing_JogNeg";
    public const string DetSwing_Home = "MC_DetSwing_Home";
    public const string DetSwing_Stop = "MC_DetSwing_Stop";

    #endregion

    #region 样品旋转轴

    public const string StageRot_Angle = "MC_StageRot_Angle";
    public const string StageRot_Target = "MC_StageRot_Target";
    public const string StageRot_Speed = "MC_StageRot_Speed";
    public const string StageRot_JogPos = "MC_StageRot_JogPos";
    public const string StageRot_JogNeg = "MC_StageRot_JogNeg";
    public const string StageRot_Home = "MC_StageRot_Home";
    public const string StageRot_Stop = "MC_StageRot_Stop";

    #endregion

    #region 载物盒旋转轴

    /// <summary>
    /// FixRot is the last rotary group and keeps the same seven-signal layout.
    /// </summary>
    public const string FixRot_Angle = "MC_FixRot_Angle";
    public const string FixRot_Target = "MC_FixRot_Target";
    public const string FixRot_Speed = "MC_FixRot_Speed";
    public const string FixRot_JogPos = "MC_FixRot_JogPos";
    public const string FixRot_JogNeg = "MC_FixRot_JogNeg";
    public const string FixRot_Home = "MC_FixRot_Home";
    public const string FixRot_Stop = "MC_FixRot_Stop";

    #endregion

    #region 安全门

    /// <summary>
    /// The door group breaks the axis pattern: it has open, close and stop, plus status and
    /// interlock signals, but no target, speed, jog or home.
    /// </summary>
    public const string Door_Open = "MC_Door_Open";
    public const string Door_Close = "MC_Door_Close";
    public const string Door_Stop = "MC_Door_Stop";
    public const string Door_Status = "MC_Door_Status";
    public const string Door_Interlock = "MC_Door_Interlock";

    #endregion

    #region 轴复位

    /// <summary>
    /// Reset and ResetDone are the only signals shared across axes rather than named for one axis.
    /// </summary>
    public const string Axis_Reset = "MC_Axis_Reset";
    public const string Axis_ResetDone = "MC_Axis_ResetDone";

    #endregion
}
