/*
 * Hosts the tube controller behind two named pipes that carry one JSON message per line.
 * AcceptLoop makes a fresh command/response pipe pair for every client connection. It numbers the
 * session and makes that session's writer the target for pushes, then serves the session on its
 * own thread. Serve hands each command to TubeController.Execute, writes the reply, and only then
 * runs the command's follow-up pushes. Replies and pushes share _writeLock, so lines never
 * interleave. Run blocks until the newest session's command pipe closes, then disconnects the
 * tube.
 */
using System.IO.Pipes;
using System.Text;
using MELVANOR.Hardware.RaySource.Comet.Messages;
using MELVANOR.Hardware.RaySource.Comet.Messages.Responses;

namespace MELVANOR.Hardware.RaySource.Comet.Host
{
    /// <summary>
    /// 双命名管道服务端：命令管道（Client 写、Host 读）与响应管道（Host 写、Client 读），每行一条 JSON（NDJSON）
    /// Two named pipes server: command pipe (client writes) and response pipe (host writes), one JSON message per line
    /// </summary>
    public sealed class CometHostServer : IDisposable
    {
        // 管道名称（与 CometIpcClient 一致）| pipe names (as CometIpcClient uses them)
        public const string CmdPipeName = "MELVANOR.Hardware.RaySource.Comet.Cmd";
        public const string RspPipeName = "MELVANOR.Hardware.RaySource.Comet.Rsp";

        private readonly TubeController _tube;
        private readonly object _writeLock = new object();
        /// <summary>
        /// Set only when the command pipe of the newest session ends; Run waits on it.
        /// </summary>
        private readonly ManualResetEventSlim _exit = new ManualResetEventSlim(false);
        private StreamWriter? _pushWriter;   // 最新会话的响应管道（推送写到这里）| latest session's response pipe (pushes go here)
        /// <summary>
        /// Incremented under _writeLock; Serve compares its own id with it to know whether it is
        /// still the newest session.
        /// </summary>
        private int _sessionId;

        public CometHostServer()
        {
            // Pushes raised by the controller go through Push, so they reach whichever session
            // connected last.
            _tube = new TubeController(Push);
        }

        /// <summary>
        /// 接受连接并服务，直到最新会话的命令管道 EOF
        /// Accept and serve connections until the latest session's command pipe reaches EOF
        /// </summary>
        public void Run()
        {
            new Thread(AcceptLoop) { IsBackground = true, Name = "CometHost-Accept" }.Start();
            _exit.Wait();
            _tube.Disconnect();
        }

        private void AcceptLoop()
        {
            // Client 重新 Initialize 时会打开新的管道，因此每个连接之后继续监听
            // the client opens new pipes on a re-Initialize, so keep listening after each connection
            while (true)
            {
                // MaxAllowedServerInstances lets a new pair be created while older sessions still
                // hold their pipes open.
                var cmdPipe = new NamedPipeServerStream(CmdPipeName, PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
                var rspPipe = new NamedPipeServerStream(RspPipeName, PipeDirection.Out, NamedPipeServerStream.MaxAllowedServerInstances);
                cmdPipe.WaitForConnection();
                rspPipe.WaitForConnection();

                // The encoder writes no BOM, so the first line is plain JSON. AutoFlush sends each
                // line at once, and "\n" is the message delimiter on any platform.
                var writer = new StreamWriter(rspPipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                int id;
                lock (_writeLock)
                {
                    // The id and the writer change together under the lock, so a reconnecting
                    // client takes over pushes from the older session.
                    id = ++_sessionId;
                    _pushWriter = writer;
                }
                Console.Error.WriteLine($"Client 已连接（会话 {id}）| client connected (session {id})");
                new Thread(() => Serve(id, cmdPipe, writer)) { IsBackground = true, Name = "CometHost-Session" + id }.Start();
            }
        }

        private void Serve(int id, NamedPipeServerStream cmdPipe, StreamWriter writer)
        {
            try
            {
                using var reader = new StreamReader(cmdPipe, new UTF8Encoding(false));
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Length == 0) continue;
                    var command = MessageSerializer.DeserializeCommand(line);
                    Action? afterReply = null;
                    // An unparseable line gets a failure reply and the session keeps reading.
                    var reply = command == null
                        ? new OperationResponse { Success = false, ErrorMessage = "无法解析的命令 | unreadable command" }
                        : _tube.Execute(command, out afterReply);
                    // Marks this as a direct reply; Push sets the flag to true for unsolicited
                    // messages.
                    reply.IsPush = false;
                    Write(writer, reply);
                    // Runs after Write so the client sees the reply before pushes the command
                    // triggers, such as VariablesConnected.
                    afterReply?.Invoke();
                }
            }
            catch (IOException ex)
            {
                Console.Error.WriteLine($"命令管道异常（会话 {id}）：{ex.Message}");
            }

            Console.Error.WriteLine($"命令管道已断开（会话 {id}）| command pipe closed (session {id})");
            lock (_writeLock)
            {
                // An older session ending must not stop the host or clear a newer writer. For
                // example, session 1 closing after session 2 connected gives 1 != 2 and returns.
                if (id != _sessionId) return;
                _pushWriter = null;
            }
            _exit.Set();
        }

        /// <summary>发送推送消息 | send a push message</summary>
        private void Push(RaySourceResponse message, string pushType)
        {
            message.IsPush = true;
            message.PushType = pushType;
            StreamWriter? writer;
            // Only the reference is read under the lock. If that pipe has closed meanwhile, Write
            // logs the failure.
            lock (_writeLock) writer = _pushWriter;
            if (writer != null) Write(writer, message);
        }

        private void Write(StreamWriter writer, RaySourceResponse message)
        {
            var json = MessageSerializer.Serialize<RaySourceResponse>(message);
            // Replies come from session threads and pushes from controller threads, so both
            // serialize here to keep each JSON line whole.
            lock (_writeLock)
            {
                try
                {
                    writer.WriteLine(json);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    Console.Error.WriteLine($"响应管道写入失败：{ex.Message}");
                }
            }
        }

        public void Dispose()
        {
            // Run has already called Disconnect; calling it again is harmless because it
            // null-checks and clears every field.
            _tube.Disconnect();
            _exit.Dispose();
        }
    }
}
