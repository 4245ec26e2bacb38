namespace MELVANOR.Hardware.RaySource.Comet.Host
{
    /// <summary>
    /// Host 入口：无参数启动，所有参数由 InitializeCommand 传入；命令管道 EOF 后退出
    /// Host entry: started without arguments (parameters come with InitializeCommand); exits on command pipe EOF
    /// </summary>
    public static class Program
    {
        public static int Main()
        {
            Console.Error.WriteLine($"Comet Host 已启动，PID={Environment.ProcessId} | Comet host started");
            using var server = new CometHostServer();
            server.Run();
            Console.Error.WriteLine("Comet Host 退出 | Comet host exiting");
            return 0;
        }
    }
}
