// Stand-in for HslCommunication's SiemensS7Net (the real library is not served and a PLC is a device):
// a plain in-process S7 memory. Every client that connects to the same IpAddress:Port/Rack/Slot sees the same CPU,
// whose areas (DB blocks, M, I, Q; V = DB1 as on the S7-200 Smart) are 64 KB of bytes, values big-endian as on S7.
// Addresses: "DB1.10", "DB1.10.3" (bit), "M100", "M100.1". Fixed-length strings are raw ASCII; trailing NULs are dropped on read.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.RegularExpressions;

namespace HslCommunication.Profinet.Siemens;

public class SiemensS7Net
{
    private const int AreaSize = 65536;
    private static readonly ConcurrentDictionary<string, Dictionary<string, byte[]>> Stations = new();
    private static readonly Regex AddressPattern = new(@"^(?:DB(?<db>\d+)\.|(?<area>[MIQV]))(?<byte>\d+)(?:\.(?<bit>\d+))?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private Dictionary<string, byte[]>? _station;

    /// <summary>
    /// The PLC model argument is ignored here, so Rack and Slot stay 0 unless set, whereas
    /// HslCommunication uses it to pick the handshake and default rack and slot for the CPU family.
    /// </summary>
    public SiemensS7Net(SiemensPLCS siemens) { }

    public string IpAddress { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 102;
    public byte Rack { get; set; }
    public byte Slot { get; set; }
    /// <summary>
    /// Both timeouts are stored but never read, as no socket exists, unlike HslCommunication, where
    /// they bound the TCP connect and receive.
    /// </summary>
    public int ConnectTimeOut { get; set; } = 10000;
    public int ReceiveTimeOut { get; set; } = 5000;

    /// <summary>
    /// No socket is opened: after the host and port checks the call only attaches to the shared
    /// station, so an unreachable address still succeeds, while HslCommunication connects over TCP
    /// and fails there.
    /// </summary>
    public OperateResult ConnectServer()
    {
        if (string.IsNullOrWhiteSpace(IpAddress) || Uri.CheckHostName(IpAddress) == UriHostNameType.Unknown)
            return new OperateResult($"Invalid IP address: {IpAddress}");
        if (Port < 1 || Port > 65535)
            return new OperateResult($"Invalid port: {Port}");
        _station = Stations.GetOrAdd($"{IpAddress}:{Port}/{Rack}/{Slot}", _ => new Dictionary<string, byte[]>());
        return OperateResult.CreateSuccessResult();
    }

    public OperateResult ConnectClose()
    {
        _station = null;
        return OperateResult.CreateSuccessResult();
    }

    #region read
    public OperateResult<byte[]> Read(string address, ushort length) =>
        Access(address, length, (mem, start, _) => mem.AsSpan(start, length).ToArray());

    public OperateResult<bool> ReadBool(string address) =>
        Access(address, 1, (mem, start, bit) => (mem[start] & (1 << bit)) != 0);

    public OperateResult<byte> ReadByte(string address) => Access(address, 1, (mem, start, _) => mem[start]);

    public OperateResult<short> ReadInt16(string address) =>
        Access(address, 2, (mem, start, _) => BinaryPrimitives.ReadInt16BigEndian(mem.AsSpan(start)));

    public OperateResult<ushort> ReadUInt16(string address) =>
        Access(address, 2, (mem, start, _) => BinaryPrimitives.ReadUInt16BigEndian(mem.AsSpan(start)));

    public OperateResult<int> ReadInt32(string address) =>
        Access(address, 4, (mem, start, _) => BinaryPrimitives.ReadInt32BigEndian(mem.AsSpan(start)));

    public OperateResult<uint> ReadUInt32(string address) =>
        Access(address, 4, (mem, start, _) => BinaryPrimitives.ReadUInt32BigEndian(mem.AsSpan(start)));

    public OperateResult<float> ReadFloat(string address) =>
        Access(address, 4, (mem, start, _) => BinaryPrimitives.ReadSingleBigEndian(mem.AsSpan(start)));

    public OperateResult<double> ReadDouble(string address) =>
        Access(address, 8, (mem, start, _) => BinaryPrimitives.ReadDoubleBigEndian(mem.AsSpan(start)));

    public OperateResult<string> ReadString(string address, ushort length) =>
        Access(address, length, (mem, start, _) => Encoding.ASCII.GetString(mem, start, length).TrimEnd('\0'));
    #endregion

    #region write
    public OperateResult Write(string address, byte[] value) =>
        Access(address, value.Length, (mem, start, _) => value.CopyTo(mem, start));

    public OperateResult Write(string address, bool value) =>
        Access(address, 1, (mem, start, bit) => mem[start] = (byte)(value ? mem[start] | (1 << bit) : mem[start] & ~(1 << bit)));

    public OperateResult Write(string address, byte value) => Write(address, new[] { value });

    public OperateResult Write(string address, short value) => WriteBig(address, 2, b => BinaryPrimitives.WriteInt16BigEndian(b, value));

    public OperateResult Write(string address, ushort value) => WriteBig(address, 2, b => BinaryPrimitives.WriteUInt16BigEndian(b, value));

    public OperateResult Write(string address, int value) => WriteBig(address, 4, b => BinaryPrimitives.WriteInt32BigEndian(b, value));

    public OperateResult Write(string address, uint value) => WriteBig(address, 4, b => BinaryPrimitives.WriteUInt32BigEndian(b, value));

    public OperateResult Write(string address, float value) => WriteBig(address, 4, b => BinaryPrimitives.WriteSingleBigEndian(b, value));

    public OperateResult Write(string address, double value) => WriteBig(address, 8, b => BinaryPrimitives.WriteDoubleBigEndian(b, value));

    public OperateResult Write(string address, string value) => Write(address, Encoding.ASCII.GetBytes(value ?? string.Empty));
    #endregion

    private OperateResult WriteBig(string address, int size, Action<byte[]> fill)
    {
        var buffer = new byte[size];
        fill(buffer);
        return Write(address, buffer);
    }

    private OperateResult Access(string address, int length, Action<byte[], int, int> action) =>
        Access<object?>(address, length, (mem, start, bit) => { action(mem, start, bit); return null; });

    /// <summary>Parses the address, checks the range and runs the access under the station's lock.</summary>
    private OperateResult<T> Access<T>(string address, int length, Func<byte[], int, int, T> access)
    {
        var station = _station;
        // Without ConnectServer every access fails here, whereas HslCommunication then opens a
        // short connection for each request.
        if (station == null)
            return new OperateResult<T>("Not connected to the PLC");

        var match = AddressPattern.Match(address?.Trim() ?? string.Empty);
        if (!match.Success || !int.TryParse(match.Groups["byte"].Value, out var start))
            return new OperateResult<T>($"Invalid S7 address: {address}");
        var bit = match.Groups["bit"].Success ? int.Parse(match.Groups["bit"].Value) : 0;
        if (bit > 7)
            return new OperateResult<T>($"Bit index out of range (0-7): {address}");
        if (start + (long)length > AreaSize)
            return new OperateResult<T>($"Address out of range: {address}, length {length}");

        var area = match.Groups["db"].Success ? "DB" + int.Parse(match.Groups["db"].Value)
            : match.Groups["area"].Value.ToUpperInvariant() == "V" ? "DB1" : match.Groups["area"].Value.ToUpperInvariant();
        lock (station)
        {
            // An area never touched before is created as zeros, so any DB number reads and writes,
            // where a real CPU rejects a block it lacks.
            if (!station.TryGetValue(area, out var memory))
                station[area] = memory = new byte[AreaSize];
            return OperateResult.CreateSuccessResult(access(memory, start, bit));
        }
    }
}
