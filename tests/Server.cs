/*
 * Runs the built program under mono as a separate process and copies its standard output into a
 * buffer on a background thread. Tests poll that buffer for log lines and call the program through
 * a remoting proxy at a fixed IPC address. Test parallelization is turned off because every Server
 * uses that one address and shares the registry folder and database.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text;
using System.Threading;
using PreAgentUpgradeChecker;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DSN64Accessor.Tests
{
    // The built exe started with mono, as its 32-bit caller starts it, reached over IPC.
    public sealed class Server : IDisposable
    {
        public static readonly string RegistryPath = Path.Combine(Path.GetTempPath(), "dsn64-tests-registry");
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        static Server()
        {
            // read by Mono's registry in this process and inherited by every server started
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", RegistryPath);
            // One client channel for the whole process, registered before any proxy is used.
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
        }

        public Server(bool waitRunning = true)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(DSN64RM).Assembly.Location + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            process = Process.Start(start);
            new Thread(() =>
            {
                int c;
                // Read one char at a time, so text without a trailing newline shows as soon as it
                // is written; the lock is shared with Output.
                while ((c = process.StandardOutput.Read()) >= 0)
                    lock (output) output.Append((char)c);
            }) { IsBackground = true }.Start();
            // waitRunning false is for a process expected to fail before it logs that it runs.
            if (waitRunning && !WaitFor("Server Running..."))
            {
                Dispose(); // no using disposes a server whose constructor throws
                Assert.Fail(Output);
            }
        }

        public DSN64RM Proxy
        {
            // Each read makes a new proxy; nothing is contacted until a member is called.
            get { return (DSN64RM)Activator.GetObject(typeof(DSN64RM), "ipc://EvteTo-DSN64Accessor/DB"); }
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(string text)
        {
            // Polls up to 200 times at 100 ms, about 20 seconds, then checks once more so text
            // arriving after the last sleep still counts.
            for (int i = 0; i < 200 && !Output.Contains(text); i++)
                Thread.Sleep(100);
            return Output.Contains(text);
        }

        public bool WaitForExit()
        {
            return process.WaitForExit(10000);
        }

        public void Dispose()
        {
            // Kills a process that is still running, then waits for it either way, so it has ended
            // before the next test starts.
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
        }
    }
}
