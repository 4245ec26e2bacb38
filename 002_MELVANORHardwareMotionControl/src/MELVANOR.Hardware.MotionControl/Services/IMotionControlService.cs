using MELVANOR.Hardware.MotionControl.Abstractions;
using MELVANOR.Hardware.MotionControl.Abstractions.Enums;

namespace MELVANOR.Hardware.MotionControl.Services;

/// <summary>
/// 运动控制服务接口
/// </summary>
public interface IMotionControlService
{
    #region 生命周期

    /// <summary>
    /// 启动轮询
    /// </summary>
    void StartPolling();

    /// <summary>
    /// 停止轮询
    /// </summary>
    void StopPolling();

    #endregion

    #region 线性轴控制

    /// <summary>
    /// 移动单个轴到目标位置
    /// </summary>
    /// <param name="axisId">线性轴标识</param>
    /// <param name="target">目标位置</param>
    /// <param name="speed">速度（可选）</param>
    MotionResult MoveToTarget(AxisId axisId, double target, double? speed = null);

    /// <summary>
    /// 移动旋转轴到目标角度
    /// </summary>
    /// <param name="axisId">旋转轴标识</param>
    /// <param name="targetAngle">目标角度</param>
    /// <param name="speed">速度（可选）</param>
    MotionResult MoveRotaryToTarget(RotaryAxisId axisId, double targetAngle, double? speed = null);

    /// <summary>
    /// 同时移动多个线性轴
    /// </summary>
    /// <param name="targets">轴ID与目标位置的字典</param>
    MotionResult MoveAllToTarget(Dictionary<AxisId, double> targets);

    /// <summary>
    /// 停止所有运动轴
    /// </summary>
    MotionResult StopAll();

    /// <summary>
    /// 回零所有轴
    /// </summary>
    MotionResult HomeAll();

    #endregion

    #region 点动控制

    /// <summary>
    /// 线性轴点动启动
    /// </summary>
    /// <param name="axisId">线性轴标识</param>
    /// <param name="positive">true=正方向，false=负方向</param>
    MotionResult JogStart(AxisId axisId, bool positive);

    /// <summary>
    /// 线性轴点动停止
    /// </summary>
    /// <param name="axisId">线性轴标识</param>
    MotionResult JogStop(AxisId axisId);

    /// <summary>
    /// 旋转轴点动启动
    /// </summary>
    /// <param name="axisId">旋转轴标识</param>
    /// <param name="positive">true=正方向，false=负方向</param>
    MotionResult JogRotaryStart(RotaryAxisId axisId, bool positive);

    /// <summary>
    /// 旋转轴点动停止
    /// </summary>
    /// <param name="axisId">旋转轴标识</param>
    MotionResult JogRotaryStop(RotaryAxisId axisId);

    /// <summary>
    /// 设置线性轴点动速度
    /// </summary>
    MotionResult SetJogSpeed(AxisId axisId, double speedPercent);

    /// <summary>
    /// 设置旋转轴点动速度
    /// </summary>
    MotionResult SetJogRotarySpeed(RotaryAxisId axisId, double speedPercent);

    #endregion

    #region 安全门控制

    /// <summary>
    /// 打开安全门
    /// </summary>
    MotionResult OpenDoor();

    /// <summary>
    /// 关闭安全门
    /// </summary>
    MotionResult CloseDoor();

    /// <summary>
    /// 停止安全门运动
    /// </summary>
    MotionResult StopDoor();

    #endregion

    #region 几何变换

    /// <summary>
    /// 获取当前FOD和FDD
    /// </summary>
    (double fod, double fdd, double magnification) GetCurrentGeometry();

    /// <summary>
    /// 根据目标FOD和FDD应用几何布局
    /// </summary>
    /// <param name="targetFOD">目标FOD</param>
    /// <param name="targetFDD">目标FDD</param>
    MotionResult ApplyGeometry(double targetFOD, double targetFDD);

    /// <summary>
    /// 根据目标FOD和FDD计算需要移动的轴目标位置
    /// </summary>
    /// <param name="targetFOD">目标FOD</param>
    /// <param name="targetFDD">目标FDD</param>
    /// <returns>计算得到的目标位置和错误信息</returns>
    (double sourceZAbs, double detectorZAbs, string? error) CalculateGeometryTargets(double targetFOD, double targetFDD);

    /// <summary>
    /// 根据放大倍数应用几何布局变更
    /// </summary>
    /// <param name="targetFOD">目标FOD</param>
    /// <param name="magnification">目标放大倍数</param>
    MotionResult ApplyGeometryByMagnification(double targetFOD, double magnification);

    #endregion

    #region 联动控制

    /// <summary>
    /// 启用/禁用源-探距联动
    /// </summary>
    MotionResult SetSourceDetectorZLinkage(bool enabled);

    /// <summary>
    /// 设置虚拟摇杆使能
    /// </summary>
    MotionResult SetVirtualJoystickEnable(bool enabled);

    #endregion
}
