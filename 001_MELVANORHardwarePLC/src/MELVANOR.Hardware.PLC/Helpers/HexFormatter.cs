using System.Text;

namespace MELVANOR.Hardware.PLC.Helpers
{
    /// <summary>
    /// 字节数组的十六进制查看格式（测试台批量读取用）| Hex dump of a byte array (test bench batch read)
    /// </summary>
    public static class HexFormatter
    {
        private const int BytesPerLine = 16;

        /// <summary>
        /// 每行 16 字节：绝对地址、十六进制、ASCII | 16 bytes a line: absolute address, hex, ASCII
        /// </summary>
        /// <param name="data">读取的字节 | Bytes read</param>
        /// <param name="startAddress">首字节的地址 | Address of the first byte</param>
        public static string Format(byte[] data, int startAddress)
        {
            if (data == null || data.Length == 0)
                return string.Empty;

            var sb = new StringBuilder();
            for (int i = 0; i < data.Length; i += BytesPerLine)
            {
                int count = Math.Min(BytesPerLine, data.Length - i);
                sb.Append((startAddress + i).ToString("D5")).Append("  ");
                for (int j = 0; j < BytesPerLine; j++)
                    sb.Append(j < count ? data[i + j].ToString("X2") + " " : "   ");
                sb.Append(' ');
                for (int j = 0; j < count; j++)
                {
                    byte b = data[i + j];
                    sb.Append(b >= 0x20 && b < 0x7F ? (char)b : '.');
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }
}
