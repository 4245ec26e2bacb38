// 算子枚举的命名空间（部分算子文件引用该命名空间）
namespace MELVANOR.ImageProcessing.Core.Enums
{
}
