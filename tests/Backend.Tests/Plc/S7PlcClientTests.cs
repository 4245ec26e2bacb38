/*
 * Exercises S7PlcClient and its helpers against a simulated PLC on a loopback port. The tests
 * cover five areas: values of each type and strings are written and read back, errors surface as
 * PlcException, slots select separate memory, PlcDataBlock decodes a bulk read by absolute offset,
 * and PlcWriteQueue applies queued writes in order. Each test takes a new port from NextPort, so
 * tests running in parallel do not share PLC memory.
 */
using MELVANOR.Common.Configs;
using MELVANOR.Common.Logging.Implementations;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Core;
using MELVANOR.Hardware.Plc.Exceptions;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Models;
using MELVANOR.Hardware.PLC.Services;
using Xunit;

namespace Backend.Tests.Plc;

/// <summary>S7PlcClient over the in-process S7 stand-in; each test talks to its own simulated PLC (own port).</summary>
public class S7PlcClientTests
{
    /// <summary>
    /// The PLC config tests use this logger too; console output is off, and log files go under the
    /// temp folder.
    /// </summary>
    internal static readonly ILoggerService Logger = new SerilogLoggerService(new SerilogConfig
    {
        LogPath = Path.Combine(Path.GetTempPath(), "backend-tests-logs"),
        EnableConsole = false
    });

    private static int _port = 20000;
    /// <summary>
    /// Interlocked makes the increment atomic across parallel tests, so the first port handed out
    /// is 20001 and no two callers get the same one.
    /// </summary>
    internal static int NextPort() => Interlocked.Increment(ref _port);

    /// <summary>
    /// Asserts that the connection succeeded before returning, so a test fails here rather than on
    /// its first read.
    /// </summary>
    internal static async Task<S7PlcClient> Connect(int port, short slot = 1)
    {
        var client = new S7PlcClient(Logger);
        Assert.True(await client.ConnectAsync(new PlcConfig { IpAddress = "127.0.0.1", Port = port, Slot = slot }));
        return client;
    }

    /// <summary>
    /// Reads back with the same type argument, so each type's decoding must invert its encoding.
    /// </summary>
    private static async Task RoundTrip<T>(IPlcClient client, string address, T value)
    {
        Assert.True(await client.WriteAsync(address, value));
        Assert.Equal(value, await client.ReadAsync<T>(address));
    }

    [Fact]
    public async Task EachValueType_IsWrittenAndReadBack()
    {
        using var c = await Connect(NextPort());
        // The offsets leave room for each type's width: the bool is bit 3 of byte 0, the byte sits
        // at 1, the 2-byte values at 2 and 4, the 4-byte values at 6, 10 and 14, and the 8-byte
        // double at 18.
        await RoundTrip(c, "DB1.0.3", true);
        await RoundTrip(c, "DB1.1", (byte)0xAB);
        await RoundTrip(c, "DB1.2", (short)-1234);
        await RoundTrip(c, "DB1.4", (ushort)65000);
        await RoundTrip(c, "DB1.6", -123456789);
        await RoundTrip(c, "DB1.10", 4000000000u);
        await RoundTrip(c, "DB1.14", 3.25f);
        await RoundTrip(c, "DB1.18", -2.5e100);
        // Bit 2 of the same byte stays false, so setting bit 3 leaves its neighbours alone.
        Assert.False(await c.ReadAsync<bool>("DB1.0.2"));
    }

    [Fact]
    public async Task Strings_AndBlocks_RoundTrip()
    {
        using var c = await Connect(NextPort());
        // A length of 5 caps the write, so only HELLO is stored and read.
        Assert.True(await c.WriteStringAsync("DB2.0", "HELLO-WORLD", 5));
        Assert.Equal("HELLO", await c.ReadStringAsync("DB2.0", 5));
        Assert.True(await c.WriteAsync("DB2.10", "ABC"));
        Assert.Equal("ABC", await c.ReadAsync<string>("DB2.10"));
        var block = new byte[] { 1, 2, 3, 4, 5 };
        Assert.True(await c.WriteBytesAsync("DB3", 7, block));
        // The block name and start offset are passed separately, and the 5 bytes at offset 7 come
        // back unchanged.
        Assert.Equal(block, await c.ReadBytesAsync("DB3", 7, 5));
    }

    [Fact]
    public async Task Reads_ThrowPlcException_WhenNotConnectedOrAddressInvalid()
    {
        using var c = new S7PlcClient(Logger);
        // Reading before any connection, with an unparsable address, and after Disconnect each
        // raises PlcException rather than returning a value.
        await Assert.ThrowsAsync<PlcException>(() => c.ReadAsync<int>("DB1.0"));
        await c.ConnectAsync(new PlcConfig { Port = NextPort() });
        await Assert.ThrowsAsync<PlcException>(() => c.ReadAsync<int>("DB1.X"));
        c.Disconnect();
        await Assert.ThrowsAsync<PlcException>(() => c.ReadBytesAsync("DB1", 0, 4));
    }

    [Fact]
    public async Task RackAndSlot_ReachTheConnection()
    {
        // Clients on one port with the same slot see one memory, while slot 2 has its own, which
        // is still zero.
        int port = NextPort();
        using var slot1 = await Connect(port, slot: 1);
        using var slot1Again = await Connect(port, slot: 1);
        using var slot2 = await Connect(port, slot: 2);
        await slot1.WriteAsync("DB1.0", 42);
        Assert.Equal(42, await slot1Again.ReadAsync<int>("DB1.0"));
        Assert.Equal(0, await slot2.ReadAsync<int>("DB1.0"));
    }

    [Fact]
    public async Task DataBlock_ReadsAbsoluteOffsets_AsTheClientWrites()
    {
        using var c = await Connect(NextPort());
        await c.WriteAsync("DB1.12", 0x12345678);
        await c.WriteAsync("DB1.16", 1.5f);
        await c.WriteAsync("DB1.20.6", true);
        await c.WriteAsync("DB1.22", (short)-2);
        await c.WriteAsync("DB1.24", 6.25);
        await c.WriteStringAsync("DB1.32", "AB", 4);

        // The block holds 30 bytes read from offset 10, so it covers offsets 10 to 39, and its
        // getters take the absolute offsets used in the writes.
        var block = new PlcDataBlock(await c.ReadBytesAsync("DB1", 10, 30), 10);
        Assert.Equal(0x12345678, block.GetInt32(12));
        Assert.Equal(1.5f, block.GetFloat(16));
        Assert.True(block.GetBool(20, 6));
        // Only bit 6 is set in byte 20, so it reads as 1 << 6 = 0x40.
        Assert.Equal(0x40, block.GetByte(20));
        Assert.Equal(-2, block.GetInt16(22));
        Assert.Equal(6.25, block.GetDouble(24));
        Assert.Equal("AB", block.GetString(32, 4));
        // An Int32 at 38 needs bytes 38 to 41, past the last byte 39, so the getter throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => block.GetInt32(38));
    }

    [Fact]
    public async Task WriteQueue_WritesInOrder_AndReportsEachCompletion()
    {
        int port = NextPort();
        using var queue = new PlcWriteQueue(await Connect(port), Logger);
        var completed = new List<PlcWriteCompletedEventArgs>();
        // Completions are collected under a lock, as they may arrive on a thread other than the
        // test's.
        queue.WriteCompleted += (_, e) => { lock (completed) completed.Add(e); };
        queue.Start();
        Assert.True(queue.IsRunning);

        // Twenty writes of 1 to 20 to the same address each return a task that completes with that
        // write's result; the last one leaves 20 in DB5.0.
        var writes = Enumerable.Range(1, 20).Select(i => queue.Enqueue("DB5.0", i)).ToList();
        writes.Add(queue.EnqueueString("DB5.4", "END", 4));
        Assert.All(await Task.WhenAll(writes), Assert.True);
        // An invalid address yields false instead of an exception and still raises WriteCompleted,
        // with Success false.
        Assert.False(await queue.Enqueue("DB5.bad", 1));

        using var reader = await Connect(port);
        Assert.Equal(20, await reader.ReadAsync<int>("DB5.0"));
        // The completion order matches the enqueue order: 1 to 20, then the string, then the
        // failed write's value 1.
        Assert.Equal(Enumerable.Range(1, 20).Cast<object>().Append("END").Append(1), completed.Select(e => e.Value));
        Assert.False(completed[^1].Success);
    }
}
