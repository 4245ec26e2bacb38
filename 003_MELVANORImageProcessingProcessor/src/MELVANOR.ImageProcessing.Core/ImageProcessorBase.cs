/*
 * Base for image operators that take an 8-bit grayscale image and return a result image, while
 * extra results such as measurements go into OutputData. Each subclass registers its entries in
 * Parameters from InitializeParameters. Process then reads them back, typed, through GetParameter.
 */
using System.Globalization;
using Emgu.CV;
using Emgu.CV.Structure;

namespace MELVANOR.ImageProcessing.Core;

/// <summary>
/// 图像处理算子基类：输入 8 位灰度图，返回处理结果图像，测量数据写入 OutputData
/// </summary>
public abstract class ImageProcessorBase
{
    protected ImageProcessorBase()
    {
        // A virtual call from the base constructor runs before the subclass constructor body, so
        // InitializeParameters must not depend on subclass fields set there.
        InitializeParameters();
    }

    public string Name { get; protected set; } = string.Empty;

    public string Description { get; protected set; } = string.Empty;

    /// <summary>参数表（键 = 参数名）</summary>
    public Dictionary<string, ProcessorParameter> Parameters { get; } = new();

    /// <summary>上次处理输出的附加数据（测量结果、伪彩色图像等）</summary>
    public Dictionary<string, object?> OutputData { get; } = new();

    /// <summary>登记参数，由基类构造函数调用</summary>
    protected abstract void InitializeParameters();

    public abstract Image<Gray, byte> Process(Image<Gray, byte> inputImage);

    /// <summary>读取参数当前值并转换为 T（例如以字符串保存的 "2" 读作 int）</summary>
    protected T GetParameter<T>(string name)
    {
        if (!Parameters.TryGetValue(name, out var parameter))
            throw new KeyNotFoundException($"Parameter '{name}' is not defined by {GetType().Name}");

        // A value already of type T is returned as is, and null gives default(T). Anything else is
        // converted with invariant culture: a stored "2" becomes 2 for int. A value that cannot
        // convert throws.
        return parameter.Value switch
        {
            T value => value,
            null => default!,
            var value => (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
        };
    }
}
