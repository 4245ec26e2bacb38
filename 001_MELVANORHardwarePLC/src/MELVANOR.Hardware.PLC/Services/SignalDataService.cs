/*
 * Reads and writes named PLC signals, each looked up through PlcService.FindSignal and handled
 * according to its type string (bool, byte, short, int, single or double, all matched
 * case-insensitively). A read is served from PlcService's cached data block when the signal lies
 * inside the configured read range; otherwise a blocking single-point read goes to the PLC. A
 * write either goes onto the PlcWriteQueue, which must be running, or goes straight to a separate
 * IPlcClient, then is read back and compared with the written value. Both paths convert the input
 * to the signal's CLR type first, and unsupported types raise PlcException.
 */
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.Plc.Abstractions;
using MELVANOR.Hardware.Plc.Exceptions;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.PLC.Models;
using MELVANOR.Hardware.PLC.Services;

namespace MELVANOR.Hardware.Plc.Services
{
    /// <summary>
    /// 信号数据接口实现
    /// Signal data service implementation
    /// </summary>
    /// <remarks>
    /// <para>
    /// 实现三种数据访问途径：读、队列写、直接写
    /// Implements three data access channels: read, queue write, direct write
    /// </para>
    /// </remarks>
    public class SignalDataService : ISignalDataService
    {
        #region Constructor Fields

        /// <summary>
        /// PLC服务 | PLC service
        /// </summary>
        private readonly PlcService _plcService;

        /// <summary>
        /// 写入队列 | Write queue
        /// </summary>
        private readonly PlcWriteQueue _writeQueue;

        /// <summary>
        /// 直接写入通道 | Direct write channel
        /// </summary>
        private readonly IPlcClient _directWriteChannel;

        /// <summary>
        /// 日志服务 | Logger service
        /// </summary>
        private readonly ILoggerService _logger;

        #endregion

        #region Properties

        /// <summary>
        /// 直接写入通道
        /// Direct write channel
        /// </summary>
        public IPlcClient DirectWriteChannel => _directWriteChannel;

        #endregion

        #region Constructor

        /// <summary>
        /// All four dependencies are required, and the logger is stored already scoped to this
        /// class.
        /// </summary>
        public SignalDataService(
            PlcService plcService,
            PlcWriteQueue writeQueue,
            IPlcClient directWriteChannel,
            ILoggerService logger)
        {
            _plcService = plcService ?? throw new ArgumentNullException(nameof(plcService));
            _writeQueue = writeQueue ?? throw new ArgumentNullException(nameof(writeQueue));
            _directWriteChannel = directWriteChannel ?? throw new ArgumentNullException(nameof(directWriteChannel));
            // A null logger throws through the null-conditional call, and so does a ForModule
            // result of null.
            _logger = logger?.ForModule<SignalDataService>()
                ?? throw new ArgumentNullException(nameof(logger));
        }

        #endregion

        #region Private Methods - Read Helpers

        /// <summary>
        /// 从DB块字符串中提取块号 | Extract DB number from DB block string
        /// </summary>
        /// <param name="readDbBlock">DB块字符串 | DB block string</param>
        /// <returns>DB块号 | DB block number</returns>
        private int ExtractDbNumber(string readDbBlock)
        {
            // -1 marks a block string that cannot be used. In GetValueByName it makes the cache
            // test fail for any signal whose DBNumber is not -1.
            if (string.IsNullOrEmpty(readDbBlock))
                return -1;

            // The "DB" prefix is dropped whatever its case, so "DB10", "db10" and "10" all give
            // 10. Text such as "DBX" leaves "X", which fails TryParse and gives -1.
            var numberStr = readDbBlock.StartsWith("DB", StringComparison.OrdinalIgnoreCase)
                ? readDbBlock.Substring(2)
                : readDbBlock;

            return int.TryParse(numberStr, out var number) ? number : -1;
        }

        /// <summary>
        /// 格式化读地址 | Format read address
        /// </summary>
        /// <param name="signal">信号 | Signal</param>
        /// <returns>格式化的地址 | Formatted address</returns>
        private string FormatReadAddress(SignalEntry signal)
        {
            // For example, DBNumber 5, StartAddr 12 and IndexOrLength "3" give "DB5.12.3" for a
            // bool signal and "DB5.12" for any other type. IndexOrLength is inserted as text, with
            // no parsing.
            return signal.Type.ToLowerInvariant() switch
            {
                // Bool类型：IndexOrLength是位偏移 | Bool type: IndexOrLength is bit offset
                "bool" => $"DB{signal.DBNumber}.{signal.StartAddr}.{signal.IndexOrLength}",

                // 其他类型：普通地址 | Other types: regular address
                _ => $"DB{signal.DBNumber}.{signal.StartAddr}"
            };
        }

        /// <summary>
        /// 从PLC读取单个点 | Read single point from PLC
        /// </summary>
        /// <param name="signal">信号条目 | Signal entry</param>
        /// <param name="address">读地址 | Read address</param>
        /// <returns>读出的值 | Read value</returns>
        private object ReadSinglePoint(SignalEntry signal, string address)
        {
            // Each case blocks the caller until the async read completes. Running it inside
            // Task.Run keeps the awaited work off the caller's synchronization context.
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so a PlcException keeps its type for GetValueByName. String
            // length comes from IndexOrLength and defaults to 1 when that is not an integer.
            return signal.Type.ToLowerInvariant() switch
            {
                "bool" => Task.Run(() => _plcService.ReadValueAsync<bool>(address)).GetAwaiter().GetResult(),
                "byte" => Task.Run(() => _plcService.ReadValueAsync<byte>(address)).GetAwaiter().GetResult(),
                "short" => Task.Run(() => _plcService.ReadValueAsync<short>(address)).GetAwaiter().GetResult(),
                "int" => Task.Run(() => _plcService.ReadValueAsync<int>(address)).GetAwaiter().GetResult(),
                "single" => Task.Run(() => _plcService.ReadValueAsync<float>(address)).GetAwaiter().GetResult(),
                "double" => Task.Run(() => _plcService.ReadValueAsync<double>(address)).GetAwaiter().GetResult(),
                "string" => Task.Run(() =>
                    _plcService.ReadStringAsync(
                        address,
                        int.TryParse(signal.IndexOrLength, out var len) ? (ushort)len : (ushort)1))
                    .GetAwaiter().GetResult(),
                _ => throw new PlcException($"不支持的信号类型: {signal.Type}, 信号: {signal.Name} | Unsupported signal type: {signal.Type}, signal: {signal.Name}")
            };
        }

        #endregion

        #region ISignalDataService Implementation - Read

        /// <summary>
        /// 通过信号名称读取信号值（自动选择读取方式）
        /// Get signal value by signal name (auto-selects read method)
        /// </summary>
        public object GetValueByName(string signalName)
        {
            var signal = _plcService.FindSignal(signalName);

            // 检查信号是否在本地缓存范围内 | Check if signal is within local cache range
            var dbNumber = ExtractDbNumber(_plcService.Config.ReadDbBlock);
            // The range is inclusive of both ends. For example, start 0 with length 100 covers
            // bytes 0 to 99.
            var cacheStart = _plcService.Config.ReadStartAddress;
            var cacheEnd = cacheStart + _plcService.Config.ReadLength - 1;

            // Only the signal's start byte is tested against the range, together with a DB number
            // match. With the range above, a signal in DB10 at byte 99 counts as cached, while one
            // at byte 100 or in another DB is read directly.
            var isInCache = signal.DBNumber == dbNumber
                && signal.StartAddr >= cacheStart
                && signal.StartAddr <= cacheEnd;

            object value;

            if (isInCache)
            {
                // 从本地缓存读取 | Read from local cache
                var dataBlock = _plcService.GetCacheSnapshot();
                // A missing snapshot throws instead of falling back to a single-point read.
                if (dataBlock == null)
                {
                    throw new PlcException("数据缓存未就绪 | Data cache not ready");
                }

                try
                {
                    value = ParseSignalValue(signal, dataBlock);
                }
                catch (PlcException)
                {
                    // PlcException, such as an unsupported type, passes through unchanged so it is
                    // not wrapped twice. Any other exception is wrapped with the signal name.
                    throw;
                }
                catch (Exception ex)
                {
                    throw new PlcException($"信号解析失败: {signal.Name}, 原因: {ex.Message} | Signal parsing failed: {signal.Name}, reason: {ex.Message}", ex);
                }
            }
            else
            {
                // 单点读取 | Single point read
                var address = FormatReadAddress(signal);
                try
                {
                    // Failures here come from the live PLC round-trip rather than the cache. The
                    // wrapped message therefore names the DB block as well as the signal.
                    value = ReadSinglePoint(signal, address);
                }
                catch (PlcException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    throw new PlcException($"单点读取失败: 信号={signal.Name}, DB块={signal.DBNumber}, 原因={ex.Message} | " + $"Single-point read failed: signal={signal.Name}, DB={signal.DBNumber}, reason={ex.Message}", ex);
                }
            }

            // The doubled braces in the interpolated string leave literal {SignalName}, {DBNumber}
            // and {Result} placeholders, which the logger fills from the trailing arguments.
            _logger.Debug($"读取信号: {{SignalName}}, DB块={{DBNumber}}, 结果: {{Result}} | Read signal: {{SignalName}}, DB={{DBNumber}}, result: {{Result}}", signalName, signal.DBNumber, value);
            return value;
        }

        /// <summary>
        /// 通过信号名称读取信号值（泛型版本，显式类型转换）
        /// Get signal value by signal name (generic version with explicit cast)
        /// </summary>
        public T GetValueByName<T>(string signalName)
        {
            var value = GetValueByName(signalName);
            try
            {
                // Convert.ChangeType requires an IConvertible value. For example, a cached int 5
                // requested as double gives 5.0, and a null value requested as a value type throws
                // InvalidCastException. Only the three filtered exception types are turned into
                // PlcException; any others propagate as they are.
                return (T)Convert.ChangeType(value, typeof(T));
            }
            catch (Exception ex) when (ex is InvalidCastException or FormatException or OverflowException)
            {
                throw new PlcException($"类型转换失败: 信号 {signalName}, 期望类型: {typeof(T).Name}, 实际类型: {value?.GetType().Name ?? "null"} | " + $"Type conversion failed: signal {signalName}, expected: {typeof(T).Name}, actual: {value?.GetType().Name ?? "null"}", ex);
            }
        }

        /// <summary>
        /// 解析信号值 | Parse signal value
        /// </summary>
        /// <param name="signal">信号条目 | Signal entry</param>
        /// <param name="dataBlock">数据块 | Data block</param>
        /// <returns>解析后的值 | Parsed value</returns>
        private object ParseSignalValue(SignalEntry signal, PlcDataBlock dataBlock)
        {
            // Reads the value out of the cached block at the signal's StartAddr. A bool uses
            // IndexOrLength as the bit number, defaulting to bit 0 when that is not an integer. A
            // string uses it as the length, defaulting to 1.
            return signal.Type.ToLowerInvariant() switch
            {
                "bool" => dataBlock.GetBool(
                    signal.StartAddr,
                    int.TryParse(signal.IndexOrLength, out var bit) ? bit : 0),

                "byte" => dataBlock.GetByte(signal.StartAddr),

                "short" => dataBlock.GetInt16(signal.StartAddr),

                "int" => dataBlock.GetInt32(signal.StartAddr),

                "single" => dataBlock.GetFloat(signal.StartAddr),

                "double" => dataBlock.GetDouble(signal.StartAddr),

                "string" => dataBlock.GetString(
                    signal.StartAddr,
                    int.TryParse(signal.IndexOrLength, out var len) ? len : 1),

                _ => throw new PlcException($"不支持的信号类型: {signal.Type}, 信号: {signal.Name} | Unsupported signal type: {signal.Type}, signal: {signal.Name}")
            };
        }

        #endregion

        #region Write Support Methods

        /// <summary>
        /// 获取信号的CLR类型 | Get CLR type for signal
        /// </summary>
        private Type GetClrType(string signalType)
        {
            // This mapping fixes the exact boxed type that ConvertValue produces. EnqueueWrite and
            // WriteDirectWithVerify depend on it when they unbox, so "single" must stay float here
            // to match their (float) casts.
            return signalType.ToLowerInvariant() switch
            {
                "bool" => typeof(bool),
                "byte" => typeof(byte),
                "short" => typeof(short),
                "int" => typeof(int),
                "single" => typeof(float),
                "double" => typeof(double),
                "string" => typeof(string),
                _ => throw new PlcException("不支持的信号类型: " + signalType + " | Unsupported signal type: " + signalType)
            };
        }

        /// <summary>
        /// 转换值类型 | Convert value type
        /// </summary>
        /// <param name="signalName">信号名称 | Signal name</param>
        /// <param name="signal">信号条目 | Signal entry</param>
        /// <param name="value">输入值 | Input value</param>
        /// <returns>转换后的值 | Converted value</returns>
        private object ConvertValue(string signalName, SignalEntry signal, object value)
        {
            try
            {
                var targetType = GetClrType(signal.Type);
                // Conversion from a string uses the current culture. For example, int 1 for a bool
                // signal gives true, and 300 for a byte signal overflows and becomes PlcException.
                // An unsupported type throws PlcException from GetClrType, which the filter lets
                // through unchanged.
                return Convert.ChangeType(value, targetType);
            }
            catch (Exception ex) when (ex is InvalidCastException or OverflowException or FormatException)
            {
                throw new PlcException($"类型转换失败: 信号 {signalName}, 期望类型: {signal.Type}, 实际类型: {value?.GetType().Name ?? "null"} | " + $"Type conversion failed: signal {signalName}, expected: {signal.Type}, actual: {value?.GetType().Name ?? "null"}", ex);
            }
        }

        /// <summary>
        /// 格式化写/读回校验地址 | Format write/verify address
        /// </summary>
        private string FormatWriteAddress(SignalEntry signal)
        {
            // Builds the same address form as FormatReadAddress. The direct path uses one address
            // for both the write and its read-back.
            return signal.Type.ToLowerInvariant() switch
            {
                // Bool类型：地址包含位偏移 | Bool type: address includes bit offset
                "bool" => $"DB{signal.DBNumber}.{signal.StartAddr}.{signal.IndexOrLength}",

                // 其他类型：普通地址 | Other types: regular address
                _ => $"DB{signal.DBNumber}.{signal.StartAddr}"
            };
        }

        #endregion

        #region ISignalDataService Implementation - Write

        /// <summary>
        /// 队列化写入（保证顺序）
        /// Queue write (order-guaranteed)
        /// </summary>
        public bool EnqueueWrite(string signalName, object value)
        {
            var signal = _plcService.FindSignal(signalName);
            // Lookup and conversion run before the queue check. A bad value or unsupported type
            // therefore throws even while the queue is stopped.
            var convertedValue = ConvertValue(signalName, signal, value);

            // 检查队列是否运行 | Check queue running
            if (!_writeQueue.IsRunning)
            {
                _logger.Warn("写入队列未运行，无法入队: 信号={SignalName} | Write queue not running, cannot enqueue: signal={SignalName}", signalName);
                return false;
            }

            // 根据类型入队 | Enqueue by type
            var address = FormatWriteAddress(signal);
            var type = signal.Type.ToLowerInvariant();

            if (type == "string")
            {
                // A string signal is queued with its length, taken from IndexOrLength and
                // defaulting to 1 like the read path.
                var strValue = convertedValue as string ?? convertedValue.ToString();
                var length = int.TryParse(signal.IndexOrLength, out var l) ? (ushort)l : (ushort)1;
                _writeQueue.EnqueueString(address, strValue, length);
            }
            else
            {
                // Each unboxing cast matches the exact CLR type that ConvertValue returned for
                // this type string. Casting a boxed float to double, for example, would throw
                // InvalidCastException.
                switch (type)
                {
                    case "bool":
                        _writeQueue.Enqueue(address, (bool)convertedValue);
                        break;
                    case "byte":
                        _writeQueue.Enqueue(address, (byte)convertedValue);
                        break;
                    case "short":
                        _writeQueue.Enqueue(address, (short)convertedValue);
                        break;
                    case "int":
                        _writeQueue.Enqueue(address, (int)convertedValue);
                        break;
                    case "single":
                        _writeQueue.Enqueue(address, (float)convertedValue);
                        break;
                    case "double":
                        _writeQueue.Enqueue(address, (double)convertedValue);
                        break;
                    default:
                        throw new PlcException("不支持的信号类型: " + signal.Type + " | Unsupported signal type: " + signal.Type);
                }
            }

            _logger.Debug("队列写入: 信号={SignalName}, 值={Value}, 地址={Address} | Queue write: signal={SignalName}, value={Value}, address={Address}", signalName, convertedValue, address);
            // True reports only that the value was handed to the queue.
            return true;
        }

        /// <summary>
        /// 直接写入+读回校验（异步）
        /// Direct write + verify (async)
        /// </summary>
        public async Task<bool> WriteDirectWithVerify(string signalName, object value)
        {
            var signal = _plcService.FindSignal(signalName);
            // Conversion and addressing run before the connection check, so conversion errors
            // throw even when the channel is down.
            var convertedValue = ConvertValue(signalName, signal, value);
            var address = FormatWriteAddress(signal);

            // 检查直接通道是否已连接 | Check direct channel connection
            if (!_directWriteChannel.IsConnected)
            {
                _logger.Error(null, "直接写入通道未连接: 信号={SignalName} | Direct write channel not connected: signal={SignalName}", signalName);
                return false;
            }

            try
            {
                // 写值（使用类型安全的方法）| Write value
                var signalType = signal.Type.ToLowerInvariant();
                bool writeSuccess;
                object readBackValue;

                if (signalType == "string")
                {
                    var strValue = convertedValue as string ?? convertedValue.ToString();
                    var length = int.TryParse(signal.IndexOrLength, out var l) ? (ushort)l : (ushort)1;
                    // The string is written and then read back with the same address and length.
                    writeSuccess = await _directWriteChannel.WriteStringAsync(address, strValue, length);
                    if (!writeSuccess)
                    {
                        _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                        return false;
                    }
                    readBackValue = await _directWriteChannel.ReadStringAsync(address, length);
                }
                else
                {
                    // Each case writes the typed value and then reads the same type back from the
                    // same address. A write that reports failure returns false without any
                    // read-back.
                    switch (signalType)
                    {
                        case "bool":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (bool)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<bool>(address);
                            break;
                        case "byte":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (byte)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<byte>(address);
                            break;
                        case "short":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (short)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<short>(address);
                            break;
                        case "int":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (int)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<int>(address);
                            break;
                        case "single":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (float)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<float>(address);
                            break;
                        case "double":
                            writeSuccess = await _directWriteChannel.WriteAsync(address, (double)convertedValue);
                            if (!writeSuccess)
                            {
                                _logger.Error(null, "直接写入失败: 信号={SignalName}, 地址={Address} | Direct write failed: signal={SignalName}, address={Address}", signalName, address);
                                return false;
                            }
                            readBackValue = await _directWriteChannel.ReadAsync<double>(address);
                            break;
                        default:
                            throw new PlcException($"不支持的信号类型: {signal.Type}, 信号: {signal.Name} | " + $"Unsupported signal type: {signal.Type}, signal: {signal.Name}");
                    }
                }

                // 读回校验 | Read-back verification
                var isMatch = convertedValue.Equals(readBackValue);

                _logger.Info("直接写入校验: 信号={SignalName}, 写入值={WriteValue}, 回读值={ReadValue}, 结果={Result} | Direct write verify: signal={SignalName}, write={WriteValue}, readback={ReadValue}, result={Result}", signalName, convertedValue, readBackValue, isMatch ? "通过|Pass" : "失败|Fail");

                // A mismatch is logged as an error and returned as false; no exception is raised.
                if (!isMatch)
                {
                    _logger.Error(null, "回读校验失败: 信号={SignalName}, 写入值={WriteValue}, 回读值={ReadValue} | Read-back verification failed: signal={SignalName}, write={WriteValue}, readback={ReadValue}", signalName, convertedValue, readBackValue);
                }

                return isMatch;
            }
            catch (PlcException)
            {
                // PlcException still propagates to the caller. Any other exception is logged and
                // turned into false, so a caller cannot tell a communication fault from a failed
                // verification by the return value alone.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "直接写入异常: 信号={SignalName}, 错误={Message} | Direct write exception: signal={SignalName}, error={Message}", signalName, ex.Message);
                return false;
            }
        }

        #endregion
    }
}
