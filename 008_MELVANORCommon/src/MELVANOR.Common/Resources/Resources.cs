namespace MELVANOR.Common.Resources
{
    /// <summary>
    /// 公共资源（图像处理算子的名称/参数文字），嵌入名 MELVANOR.Common.Resources.Resources
    /// </summary>
    public class Resources
    {
    }
}
