using System.Buffers.Binary;
using System.Text;

namespace MELVANOR.Hardware.PLC.Models
{
    /// <summary>
    /// PLC 批量读取缓存的只读快照：按 DB 块内绝对地址取值（S7 大端序）
    /// Read-only snapshot of the bulk-read cache: values by absolute DB address (S7 big-endian)
    /// </summary>
    public class PlcDataBlock
    {
        private readonly byte[] _data;
        private readonly int _startAddress;

        /// <param name="snapshot">批量读取的字节 | Bytes of the bulk read</param>
        /// <param name="startAddress">快照首字节的绝对地址 | Absolute address of the first byte</param>
        public PlcDataBlock(byte[] snapshot, int startAddress)
        {
            _data = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            _startAddress = startAddress;
        }

        public bool GetBool(int addr, int bit)
        {
            if (bit < 0 || bit > 7)
                throw new ArgumentOutOfRangeException(nameof(bit), bit, "位索引须为 0-7 | Bit index must be 0-7");
            return (Slice(addr, 1)[0] & (1 << bit)) != 0;
        }

        public byte GetByte(int addr) => Slice(addr, 1)[0];

        public short GetInt16(int addr) => BinaryPrimitives.ReadInt16BigEndian(Slice(addr, 2));

        public int GetInt32(int addr) => BinaryPrimitives.ReadInt32BigEndian(Slice(addr, 4));

        public float GetFloat(int addr) => BinaryPrimitives.ReadSingleBigEndian(Slice(addr, 4));

        public double GetDouble(int addr) => BinaryPrimitives.ReadDoubleBigEndian(Slice(addr, 8));

        /// <summary>定长 ASCII 字符串（与 WriteStringAsync 写入格式一致，去掉尾部补零）| Fixed-length ASCII string, trailing NULs dropped</summary>
        public string GetString(int addr, int len) => Encoding.ASCII.GetString(Slice(addr, len)).TrimEnd('\0');

        private ReadOnlySpan<byte> Slice(int addr, int size)
        {
            int offset = addr - _startAddress;
            if (offset < 0 || size < 0 || offset + size > _data.Length)
                throw new ArgumentOutOfRangeException(nameof(addr), addr,
                    $"地址超出缓存范围 | Address outside the cache: {_startAddress}..{_startAddress + _data.Length - 1}");
            return _data.AsSpan(offset, size);
        }
    }
}
