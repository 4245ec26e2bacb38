/*
 * Reports success or failure of a motion command; Ok may carry an informational message in
 * ErrorMessage, so a non-null ErrorMessage alone does not mean failure.
 */
namespace MELVANOR.Hardware.MotionControl.Abstractions;

/// <summary>
/// 运动操作结果 | Motion Operation Result
/// </summary>
public class MotionResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }

    public static MotionResult Ok(string? message = null) => new() { Success = true, ErrorMessage = message };
    public static MotionResult Fail(string message) => new() { Success = false, ErrorMessage = message };
}
