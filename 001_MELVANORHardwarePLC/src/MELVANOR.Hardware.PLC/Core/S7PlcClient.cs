/*
 * Wraps HslCommunication's SiemensS7Net so callers can connect to a Siemens S7 PLC and read or
 * write typed values, strings and raw byte ranges asynchronously. ConnectAsync must succeed first:
 * it closes any earlier client, builds a new SiemensS7Net from the PlcConfig, and sets the flag
 * that IsConnected checks. Every read and write method checks IsConnected before doing anything
 * and throws PlcException when it is false. Each blocking library call runs through Task.Run.
 * Unexpected exceptions are logged and wrapped in PlcException, while some write methods report a
 * failed library result by returning false. Disconnect and Dispose close the client and drop it.
 */
using HslCommunication.Profinet.Siemens;
using MELVANOR.Common.Logging.Interfaces;
using MELVANOR.Hardware.PLC.Configs;
using MELVANOR.Hardware.PLC.Helpers;
using MELVANOR.Hardware.Plc.Exceptions;

namespace MELVANOR.Hardware.Plc.Core;

    public class S7PlcClient : Abstractions.IPlcClient
    {
        /// <summary>
        /// Null until ConnectAsync creates it, and set back to null by Disconnect.
        /// </summary>
        private SiemensS7Net? _siemensTcpNet;
        /// <summary>
        /// Keeps the last config passed to ConnectAsync; Disconnect does not clear it.
        /// </summary>
        private PlcConfig? _config;
        /// <summary>
        /// Becomes true only after ConnectServer reports success, and Disconnect resets it.
        /// </summary>
        private bool _isConnected = false;
        private readonly Common.Logging.Interfaces.ILoggerService _logger;

        #region 属性
        /// <summary>
        /// Both checks are needed because a failed connect leaves the client object assigned while
        /// the flag stays false.
        /// </summary>
        public bool IsConnected => _siemensTcpNet != null && _isConnected;
        #endregion

        #region 构造函数
        public S7PlcClient(Common.Logging.Interfaces.ILoggerService logger)
        {
            // Every log line from this instance goes through the module-scoped logger.
            _logger = logger.ForModule("S7PlcClient");
        }
        #endregion

        #region 连接方法
        public async Task<bool> ConnectAsync(PlcConfig config)
        {
            _config = config;
            // The config is stored first, then any previous client is closed, so repeated
            // ConnectAsync calls replace the old connection rather than leaving it open.
            Disconnect();

            try
            {
                _logger.Info("正在连接 PLC: {IpAddress}:{Port}, Rack={Rack}, Slot={Slot}, 型号={PlcType}",
                    config.IpAddress, config.Port, config.Rack, config.Slot, config.PlcType);

                // 根据配置的 PLC 类型创建对应的客户端
                var plcType = ConvertPlcType(config.PlcType);
                // ConvertPlcType throws PlcException for an unmapped model, and the catch below
                // rethrows that exception unchanged.
                _siemensTcpNet = new SiemensS7Net(plcType);
                _siemensTcpNet.IpAddress = _config.IpAddress;
                _siemensTcpNet.Port = _config.Port;
                // Rack and Slot are ushort values cast to byte, so only the low 8 bits survive;
                // for example, a slot of 257 becomes 1.
                _siemensTcpNet.Rack = (byte)_config.Rack;
                _siemensTcpNet.Slot = (byte)_config.Slot;
                _siemensTcpNet.ConnectTimeOut = _config.ConnectTimeoutMs;
                _siemensTcpNet.ReceiveTimeOut = _config.ReadTimeoutMs;

                // ConnectServer blocks, so it runs on the thread pool to keep the caller's thread
                // free while the connect timeout runs.
                var connectResult = await Task.Run(() => _siemensTcpNet.ConnectServer());
                if (connectResult.IsSuccess)
                {
                    _isConnected = true;
                    _logger.Info("PLC 连接成功: {IpAddress}", config.IpAddress);
                    return true;
                }
                else
                {
                    _logger.Error(null, "PLC 连接失败: {IpAddress}, 错误: {Message}", config.IpAddress, connectResult.Message);
                    // After this throw, _siemensTcpNet stays assigned with _isConnected false, so
                    // IsConnected reports false and the next ConnectAsync closes the client
                    // through Disconnect.
                    throw new PlcException($"连接失败: {connectResult.Message}");
                }
            }
            catch (PlcException)
            {
                // PlcExceptions raised inside the try (an unsupported model or a failed connect)
                // pass through as they are, so the general catch below does not wrap them a second
                // time.
                throw;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "连接 PLC 时发生错误: {IpAddress}, 错误: {Message}", config.IpAddress, ex.Message);
                // Any other exception is logged and wrapped, with the original kept as the inner
                // exception.
                throw new PlcException($"连接PLC时发生错误: {ex.Message}", ex);
            }
        }

        public void Disconnect()
        {
            // Calling this when no client exists does nothing, so ConnectAsync and Dispose can
            // call it without checking first.
            if (_siemensTcpNet != null)
            {
                _logger.Info("正在断开 PLC 连接");
                _siemensTcpNet.ConnectClose();
                _siemensTcpNet = null;
                _isConnected = false;
                _logger.Info("PLC 连接已断开");
            }
        }

        /// <summary>
        /// 将 PlcType 枚举转换为 SiemensPLCS 枚举
        /// </summary>
        private SiemensPLCS ConvertPlcType(PlcType plcType)
        {
            // Each defined PlcType value maps one-to-one; any other value, such as an integer cast
            // to the enum, throws PlcException.
            return plcType switch
            {
                PlcType.S200Smart => SiemensPLCS.S200Smart,
                PlcType.S300 => SiemensPLCS.S300,
                PlcType.S400 => SiemensPLCS.S400,
                PlcType.S1200 => SiemensPLCS.S1200,
                PlcType.S1500 => SiemensPLCS.S1500,
                _ => throw new PlcException($"不支持的 PLC 类型: {plcType}")
            };
        }
        #endregion

        #region 读写方法
    #region 泛型读写
    /// <summary>
    /// T selects the library read method. The typed Content is boxed into object and unboxed back
    /// to T at the end, so T must be exactly one of the listed types: int works, but long is
    /// rejected.
    /// </summary>
    public async Task<T> ReadAsync<T>(string address)
    {
        if (!IsConnected)
        {
            _logger.Error(null, "读取失败: PLC 未连接, 地址={Address}", address);
            throw new PlcException("PLC未连接");
        }

        try
        {
            _logger.Debug("读取 PLC 数据: 地址={Address}, 类型={Type}", address, typeof(T).Name);

            return await Task.Run(() =>
            {
                HslCommunication.OperateResult readResult;
                // Each branch stores the Content of the type that matches T, which is why the
                // final (T)result unboxing cannot mismatch.
                object result = null;

                if (typeof(T) == typeof(bool))
                {
                    var boolResult = _siemensTcpNet.ReadBool(address);
                    readResult = boolResult;
                    result = boolResult.Content;
                }
                else if (typeof(T) == typeof(byte))
                {
                    var byteResult = _siemensTcpNet.ReadByte(address);
                    readResult = byteResult;
                    result = byteResult.Content;
                }
                else if (typeof(T) == typeof(short))
                {
                    var int16Result = _siemensTcpNet.ReadInt16(address);
                    readResult = int16Result;
                    result = int16Result.Content;
                }
                else if (typeof(T) == typeof(ushort))
                {
                    var uint16Result = _siemensTcpNet.ReadUInt16(address);
                    readResult = uint16Result;
                    result = uint16Result.Content;
                }
                else if (typeof(T) == typeof(int))
                {
                    var int32Result = _siemensTcpNet.ReadInt32(address);
                    readResult = int32Result;
                    result = int32Result.Content;
                }
                else if (typeof(T) == typeof(uint))
                {
                    var uint32Result = _siemensTcpNet.ReadUInt32(address);
                    readResult = uint32Result;
                    result = uint32Result.Content;
                }
                else if (typeof(T) == typeof(float))
                {
                    var floatResult = _siemensTcpNet.ReadFloat(address);
                    readResult = floatResult;
                    result = floatResult.Content;
                }
                else if (typeof(T) == typeof(double))
                {
                    var doubleResult = _siemensTcpNet.ReadDouble(address);
                    readResult = doubleResult;
                    result = doubleResult.Content;
                }
                else if (typeof(T) == typeof(string))
                {
                    // 字符串类型默认读取 10 个字符
                    var stringResult = _siemensTcpNet.ReadString(address, 10);
                    readResult = stringResult;
                    result = stringResult.Content;
                }
                else
                {
                    // This throw happens inside Task.Run, surfaces at the await, and is logged and
                    // rethrown by the PlcException catch below.
                    throw new PlcException($"不支持的数据类型: {typeof(T).Name}");
                }

                // The check runs on the shared OperateResult base before the value is logged or
                // cast.
                PlcHelper.CheckSuccess(readResult);

                _logger.Debug("读取成功: 地址={Address}, 值={Value}", address, result);
                return (T)result;
            });
        }
        catch (PlcException)
        {
            // The exception is rethrown as it is, so this log line only records the address.
            _logger.Error(null, "读取失败: 地址={Address}", address);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "读取 PLC 数据时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
            throw new PlcException($"读取失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Each Convert.ToX call matches T, so the conversion is an identity. Unlike ReadAsync, a
    /// failed library result returns false instead of throwing; only exceptions become
    /// PlcException.
    /// </summary>
    public async Task<bool> WriteAsync<T>(string address, T value)
    {
        if (!IsConnected)
        {
            _logger.Error(null, "写入失败: PLC 未连接, 地址={Address}", address);
            throw new PlcException("PLC未连接");
        }

        try
        {
            // The value is logged before the type check, so an unsupported T still gets this debug
            // line.
            _logger.Debug("写入 PLC 数据: 地址={Address}, 值={Value}", address, value);

            HslCommunication.OperateResult writeResult;

            if (typeof(T) == typeof(bool))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToBoolean(value)));
            }
            else if (typeof(T) == typeof(byte))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToByte(value)));
            }
            else if (typeof(T) == typeof(short))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToInt16(value)));
            }
            else if (typeof(T) == typeof(ushort))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToUInt16(value)));
            }
            else if (typeof(T) == typeof(int))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToInt32(value)));
            }
            else if (typeof(T) == typeof(uint))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToUInt32(value)));
            }
            else if (typeof(T) == typeof(float))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToSingle(value)));
            }
            else if (typeof(T) == typeof(double))
            {
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, Convert.ToDouble(value)));
            }
            else if (typeof(T) == typeof(string))
            {
                // 字符串写入
                writeResult = await Task.Run(() => _siemensTcpNet.Write(address, value.ToString()));
            }
            else
            {
                // There is no separate PlcException catch here, so this exception is caught below
                // and wrapped in a second PlcException with the "写入失败" prefix.
                throw new PlcException($"不支持的数据类型: {typeof(T).Name}");
            }

            // A library failure is logged and reported as false; the caller must check the
            // returned bool.
            if (writeResult.IsSuccess)
            {
                _logger.Debug("写入成功: 地址={Address}", address);
                return true;
            }
            else
            {
                _logger.Error(null, "写入失败: 地址={Address}, 错误={Message}", address, writeResult.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "写入 PLC 数据时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
            throw new PlcException($"写入失败: {ex.Message}", ex);
        }
    }

    #endregion

    #region 字符串读写
    /// <summary>
    /// 读取字符串
    /// </summary>
    public async Task<string> ReadStringAsync(string address, ushort length)
    {
        if (!IsConnected)
        {
            _logger.Error(null, "读取字符串失败: PLC 未连接, 地址={Address}", address);
            throw new PlcException("PLC未连接");
        }

        try
        {
            _logger.Debug("读取 PLC 字符串: 地址={Address}, 长度={Length}", address, length);

            return await Task.Run(() =>
            {
                // The caller-supplied length goes straight to ReadString, whereas
                // ReadAsync<string> always uses 10.
                var result = _siemensTcpNet.ReadString(address, length);
                PlcHelper.CheckSuccess(result);
                _logger.Debug("读取字符串成功: 地址={Address}, 值={Value}", address, result.Content);
                return result.Content;
            });
        }
        catch (PlcException)
        {
            // This rethrow adds no log entry.
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "读取字符串时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
            throw new PlcException($"读取字符串失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 向 PLC 写入字符串
    /// </summary>
    public async Task<bool> WriteStringAsync(string address, string value, ushort length)
    {
        if (!IsConnected)
        {
            _logger.Error(null, "写入字符串失败: PLC 未连接, 地址={Address}", address);
            throw new PlcException("PLC未连接");
        }

        try
        {
            _logger.Debug("写入 PLC 字符串: 地址={Address}, 值={Value}, 长度={Length}", address, value, length);

            // 将字符串转换为字节数组
            var data = System.Text.Encoding.ASCII.GetBytes(value ?? string.Empty);
            // 构建固定长度的缓冲区
            var buffer = new byte[length];
            // The buffer always holds exactly length bytes. Longer text is cut off and shorter
            // text is zero-padded; for example, "AB" with length 4 becomes 41 42 00 00. A null
            // value gives an all-zero buffer, and Encoding.ASCII turns non-ASCII characters into
            // '?'.
            Array.Copy(data, buffer, Math.Min(data.Length, length));

            // The raw buffer is written with the byte[] overload, so no string header or length
            // prefix is added; a failed result returns false instead of throwing.
            return await Task.Run(() =>
            {
                var result = _siemensTcpNet.Write(address, buffer);
                if (result.IsSuccess)
                {
                    _logger.Debug("写入字符串成功: 地址={Address}", address);
                    return true;
                }
                else
                {
                    _logger.Error(null, "写入字符串失败: 地址={Address}, 错误={Message}", address, result.Message);
                    return false;
                }
            });
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "写入字符串时发生错误: 地址={Address}, 错误={Message}", address, ex.Message);
            throw new PlcException($"写入字符串失败: {ex.Message}", ex);
        }
    }
    #endregion

    #region 批量读写
    /// <summary>
    /// 批量读取数据
    /// </summary>
    public async Task<byte[]> ReadBytesAsync(string dbBlock, int startAddress, int length)
    {
        if (!IsConnected)
        {
            _logger.Error(null, "批量读取失败: PLC 未连接, 数据块={DbBlock}, 地址={Address}, 长度={Length}", dbBlock, startAddress, length);
            throw new PlcException("PLC未连接");
        }

        try
        {
            // The block and the byte offset are joined with a dot; for example, "DB1" and 10
            // become "DB1.10".
            string address = $"{dbBlock}.{startAddress}";
            // The length is cast to ushort without a check, so 70000 becomes 4464 and negative
            // values wrap around.
            var result = await Task.Run(() => _siemensTcpNet.Read(address, (ushort)length));
            PlcHelper.CheckSuccess(result);
            return result.Content;
        }
        catch (PlcException)
        {
            // Here a PlcException is logged and then rethrown unwrapped.
            _logger.Error(null, "批量读取失败: 数据块={DbBlock}, 地址={Address}", dbBlock, startAddress);
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "批量读取 PLC 数据时发生错误: 数据块={DbBlock}, 地址={Address}, 错误={Message}", dbBlock, startAddress, ex.Message);
            throw new PlcException($"批量读取失败: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// 批量写入数据
    /// </summary>
    public async Task<bool> WriteBytesAsync(string dbBlock, int startAddress, byte[] data)
    {
        if (!IsConnected)
        {
            // The null-conditional is used only for this log line, so a null array still produces
            // a readable message before the throw.
            _logger.Error(null, "批量写入失败: PLC 未连接, 数据块={DbBlock}, 地址={Address}, 长度={Length}", dbBlock, startAddress, data?.Length ?? 0);
            throw new PlcException("PLC未连接");
        }

        try
        {
            // If data is null, this dereference throws NullReferenceException, which the catch
            // below wraps in a PlcException.
            _logger.Debug("批量写入 PLC 数据: 数据块={DbBlock}, 起始地址={Address}, 长度={Length}", dbBlock, startAddress, data.Length);

            string address = $"{dbBlock}.{startAddress}";
            // A failed library result returns false; only exceptions become PlcException.
            var result = await Task.Run(() => _siemensTcpNet.Write(address, data));
            if (result.IsSuccess)
            {
                _logger.Debug("批量写入成功: 数据块={DbBlock}, 写入字节数={Length}", dbBlock, data.Length);
                return true;
            }
            else
            {
                _logger.Error(null, "批量写入失败: 数据块={DbBlock}, 地址={Address}, 错误={Message}", dbBlock, startAddress, result.Message);
                return false;
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "批量写入 PLC 数据时发生错误: 数据块={DbBlock}, 地址={Address}, 错误={Message}", dbBlock, startAddress, ex.Message);
            throw new PlcException($"批量写入失败: {ex.Message}", ex);
        }
    }
    #endregion
    #endregion

    #region IDisposable Support
    /// <summary>
    /// This flag makes repeated Dispose calls do nothing after the first.
    /// </summary>
    private bool disposedValue = false;

    /// <summary>
    /// Disconnect runs only when disposing is true; when it is false, the method only sets the
    /// flag.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // 释放托管状态(托管对象)。
                _logger.Info("正在释放 S7PlcClient 资源");
                Disconnect();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // 不要更改此代码。请将清理代码放入上面的 Dispose(bool disposing) 中。
        Dispose(true);
        // Finalization is suppressed because Dispose(true) has already done the cleanup.
        GC.SuppressFinalize(this);
    }
    #endregion

    }
