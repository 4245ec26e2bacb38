/*
 * Describes one operator parameter for the parameter UI and for ImageProcessorBase.GetParameter.
 * Only Value and IsVisible can change after construction.
 */
namespace MELVANOR.ImageProcessing.Core;

/// <summary>
/// 算子参数：名称、显示名、类型、当前值（初始为默认值）、范围、说明与可选项
/// </summary>
public class ProcessorParameter
{
    public ProcessorParameter(string name, string displayName, Type valueType, object defaultValue,
        object? minValue = null, object? maxValue = null, string description = "", string[]? options = null)
    {
        Name = name;
        DisplayName = displayName;
        ValueType = valueType;
        // Value starts as the default and may be replaced with a differently typed object, such as
        // a string, which GetParameter converts on read.
        Value = defaultValue;
        MinValue = minValue;
        MaxValue = maxValue;
        Description = description;
        Options = options;
    }

    public string Name { get; }

    public string DisplayName { get; }

    public Type ValueType { get; }

    /// <summary>当前值，算子通过 GetParameter 读取</summary>
    public object Value { get; set; }

    /// <summary>
    /// MinValue, MaxValue and Options are only stored; nothing in this class checks Value against
    /// them.
    /// </summary>
    public object? MinValue { get; }

    public object? MaxValue { get; }

    public string Description { get; }

    public string[]? Options { get; }

    /// <summary>是否在参数界面显示（ROI 顶点等由画面交互写入的参数为 false）</summary>
    public bool IsVisible { get; set; } = true;
}
