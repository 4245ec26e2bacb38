/*
 * Turns successive device status samples into a 0–100 progress value for one ray source operation,
 * chosen when the calculator is created. Calculate dispatches on the operation type; each branch
 * derives a ratio from actual voltage or current, and every branch keeps the highest value reached
 * in _maxRatio so progress never goes backwards. Training also keeps a phase counter that only
 * moves forward. Neither field is ever reset, so one instance follows one run. Completion needs
 * the operation's device status code to be "2" plus a voltage, current or phase condition, and
 * forces progress to 100.
 */
using System;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.RaySource.Abstractions.Events;
using MELVANOR.Hardware.RaySource.Config;

namespace MELVANOR.Hardware.RaySource.Services;

/// <summary>
/// 进度计算结果
/// </summary>
public class ProgressResult
{
    /// <summary>
    /// 进度百分比（0-100）
    /// </summary>
    public int Progress { get; set; }
        
    /// <summary>
    /// 操作是否已完成
    /// 
    /// <remarks>
    /// 当设备状态码=2且满足该操作的完成条件时设置为true
    /// </remarks>
    /// </summary>
    public bool IsCompleted { get; set; }
}
        
/// <summary>
/// 操作进度计算器
/// 根据操作类型和设备状态数据，计算操作进度
/// </summary>
public class OperationProgressCalculator(OperationType operationType, RaySourceConfig config)
{
    /// <summary>
    /// 操作类型
    /// </summary>
    private readonly OperationType _operationType = operationType;
        
    /// <summary>
    /// Config supplies MaxVoltage and MaxCurrent for the ratio formulas.
    /// </summary>
    private readonly RaySourceConfig _config = config ?? throw new ArgumentNullException(nameof(config));

    /// <summary>
    /// 当前操作已达到的最大进度比例（0-100）
    /// </summary>
    private double _maxRatio = 0;
        
    /// <summary>
    /// 当前训练阶段（1-6）
    /// </summary>
    private int _trainingPhase = 1;

        
    /// <summary>
    /// 计算当前操作进度
    /// </summary>
    /// <param name="data">设备状态数据，如果为null则返回已达到的最大进度</param>
    /// <returns>进度计算结果</returns>
    public ProgressResult Calculate(SystemStatusData data)
    {
        // With no sample the highest progress reached so far is returned, never marked completed.
        if (data == null)
            return new ProgressResult { Progress = (int)_maxRatio, IsCompleted = false };
            
        // Unknown operation types report 0, never complete and leave _maxRatio untouched.
        return _operationType switch
        {
            OperationType.WarmUp => CalculateWarmUp(data),
            OperationType.Training => CalculateTraining(data),
            OperationType.FilamentCalibration => CalculateFilamentCalibration(data),
            OperationType.AutoCenter => CalculateAutoCenter(data),
            _ => new ProgressResult { Progress = 0, IsCompleted = false }
        };
    }
        
    /// <summary>
    /// 计算暖机进度
    /// </summary>
    private ProgressResult CalculateWarmUp(SystemStatusData data)
    {
        // The bands are tested in order and the first match wins; a sample matching none gives 0,
        // which cannot lower _maxRatio. Examples: current 5, voltage 30 gives 30/50*25 = 15;
        // current 50, voltage 60 gives 50/100*50+25 = 50; current 150, voltage 180 with MaxVoltage
        // 225 gives 80.
        double newRatio = 0;
        var voltage = data.ActualVoltage;
        var current = data.ActualCurrent;
        var maxVoltage = _config.MaxVoltage;

        // 不同电流阶段对应不同的电压范围，按比例计算进度
        if (current < 10 && voltage <= 50)
        {
            // 低电流阶段：0-50kV → 0-25%
            newRatio = (voltage / 50.0) * 25;
        }
        else if (current >= 10 && current <= 100 && voltage >= 49)
        {
            // 中电流阶段：电流10-100μA → 30-75%
            newRatio = (current / 100.0) * 50 + 25;
        }
        else if (current >= 98 && voltage >= 55)
        {
            // 高电流阶段：按电压占最大电压的比例计算
            newRatio = (voltage / maxVoltage) * 100;
        }

        // 只记录最大进度，防止进度倒退
        if (newRatio > _maxRatio) _maxRatio = newRatio;

        // 判断是否完成：设备状态码=2（完成）且电压接近最大值
        var isCompleted = data.WarmUpStatus == "2" && voltage > maxVoltage * 0.9f;
        // Completion overrides the band result so the run ends at exactly 100 even if the last
        // ratio was lower.
        if (isCompleted) _maxRatio = 100;

        // The cast truncates, so 49.9 reports 49; the cap holds the value at 100 when voltage
        // exceeds MaxVoltage.
        return new ProgressResult { Progress = Math.Min((int)_maxRatio, 100), IsCompleted = isCompleted };
    }
        
    /// <summary>
    /// 计算训练进度
    /// 训练过程分为6个阶段，每个阶段有不同的检测条件
    /// </summary>
    private ProgressResult CalculateTraining(SystemStatusData data)
    {
        double newRatio = 0;
        var voltage = data.ActualVoltage;
        var current = data.ActualCurrent;
        var maxVoltage = _config.MaxVoltage;
        var maxCurrent = _config.MaxCurrent;

        // 训练过程分为6个阶段，按顺序执行
        switch (_trainingPhase)
        {
            // Each phase has its own formula topping out at 20, 30, 40, 60, 80 or 100, and
            // advances once the ratio passes 3 points under that top; a sample outside the phase's
            // conditions gives 0 and never advances. Example: phase 1 with current 5 and voltage
            // 45 gives 18, which exceeds 17 and moves to phase 2.
            case 1:
                // 阶段1：低电流阶段，电压上升至50kV
                if (current < 10 && voltage <= 50)
                    newRatio = (voltage / 50.0) * 20;
                if (newRatio > 17) _trainingPhase = 2;
                break;
                    
            case 2:
                // 阶段2：中电流阶段，电流上升至100μA
                if (current >= 10 && current <= 100 && voltage >= 45)
                    newRatio = (current / 100.0) * 30;
                if (newRatio > 27) _trainingPhase = 3;
                break;
                    
            case 3:
                // 阶段3：高电流阶段，电压接近最大值
                if (current >= 98 && voltage >= 60)
                    newRatio = (voltage / maxVoltage) * 40;
                if (newRatio > 37) _trainingPhase = 4;
                break;
                    
            case 4:
                // 阶段4：高电流高电压阶段
                if (current >= 98 && voltage >= 98)
                    newRatio = (current / maxCurrent) * 60;
                if (newRatio > 57) _trainingPhase = 5;
                break;
                    
            case 5:
                // 阶段5：降电流阶段
                if (current >= 45 && voltage >= 30)
                    newRatio = (voltage / maxVoltage) * 80;
                if (newRatio > 77) _trainingPhase = 6;
                break;
                    
            case 6:
                // 阶段6：降电压阶段
                if (current >= 45 && voltage >= 30)
                    newRatio = (voltage / maxVoltage) * 100;
                break;
        }

        // 只记录最大进度，防止进度倒退
        if (newRatio > _maxRatio) _maxRatio = newRatio;

        // 判断是否完成：设备状态码=2且已进入最后阶段
        var isCompleted = data.StartUpStatus == "2" && _trainingPhase >= 6;
        // Completion requires StartUpStatus "2" and having reached phase 6; status "2" earlier in
        // the sequence does not complete.
        if (isCompleted) _maxRatio = 100;

        return new ProgressResult { Progress = Math.Min((int)_maxRatio, 100), IsCompleted = isCompleted };
    }
        
    /// <summary>
    /// 计算灯丝调整进度
    /// </summary>
    private ProgressResult CalculateFilamentCalibration(SystemStatusData data)
    {
        // 灯丝调整进度：电流从0升至880μA，达到100%
        var newRatio = data.ActualCurrent / 880.0 * 100;
            
        // 只记录最大进度，防止进度倒退
        if (newRatio > _maxRatio) _maxRatio = newRatio;
            
        // 判断是否完成：设备状态码=2且电流接近最大值
        var isCompleted = data.FilamentAdjustStatus == "2" && data.ActualCurrent > 800;
        // Example: current 440 gives 50; completion needs FilamentAdjustStatus "2" and current
        // above 800, and then sets progress to 100.
        if (isCompleted) _maxRatio = 100;
            
        return new ProgressResult { Progress = Math.Min((int)_maxRatio, 100), IsCompleted = isCompleted };
    }
        
    /// <summary>
    /// 计算自动对中进度
    /// 通过电压变化来判断
    /// </summary>
    private ProgressResult CalculateAutoCenter(SystemStatusData data)
    {
        // 自动对中进度：直接通过电压变化计算（0-220）
        var newRatio = data.ActualVoltage / 220.0 * 100;
            
        // 只记录最大进度，防止进度倒退
        if (newRatio > _maxRatio) _maxRatio = newRatio;
            
        // 判断是否完成：设备状态码=2且电压超过200
        var isCompleted = data.AutoCenterStatus == "2" && data.ActualVoltage > 200;
        // Example: voltage 110 gives 50; completion needs AutoCenterStatus "2" and voltage above
        // 200.
        if (isCompleted) _maxRatio = 100;
            
        return new ProgressResult { Progress = Math.Min((int)_maxRatio, 100), IsCompleted = isCompleted };
    }
}
