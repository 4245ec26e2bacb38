namespace MELVANOR.Common.Controls
{
    /// <summary>
    /// 虚拟摇杆模式：双轴 / 仅Y轴
    /// </summary>
    public enum JoystickMode
    {
        DualAxis = 0,
        SingleAxisY = 1
    }

    /// <summary>
    /// 按下摇杆的鼠标按键
    /// </summary>
    public enum MouseButtonType
    {
        None,
        Left,
        Right
    }
}
