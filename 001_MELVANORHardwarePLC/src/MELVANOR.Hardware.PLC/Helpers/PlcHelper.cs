using HslCommunication;
using MELVANOR.Hardware.Plc.Exceptions;

namespace MELVANOR.Hardware.PLC.Helpers
{
    /// <summary>
    /// PLC 通讯辅助方法 | PLC communication helpers
    /// </summary>
    public static class PlcHelper
    {
        /// <summary>
        /// 检查 HslCommunication 操作结果，失败时抛出 PlcException
        /// Checks an HslCommunication result and throws PlcException on failure
        /// </summary>
        public static void CheckSuccess(OperateResult result)
        {
            if (result == null)
                throw new PlcException("PLC 操作无返回结果 | PLC operation returned no result");
            if (!result.IsSuccess)
                throw new PlcException($"PLC 操作失败: {result.Message} | PLC operation failed: {result.Message}");
        }
    }
}
