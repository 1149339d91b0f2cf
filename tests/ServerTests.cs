/*
 * Checks the server's process lifecycle: a ping shows in its output, TerminateServer ends the
 * process with a log line, and a second copy started beside a running one exits with an IPC start
 * failure while the first keeps answering.
 */
using Xunit;

namespace DSN64Accessor.Tests
{
    public class ServerTests
    {
        [Fact]
        public void PingIsAnswered()
        {
            using (var server = new Server())
            {
                server.Proxy.Testing();
                Assert.True(server.WaitFor("Ping"));
            }
        }

        [Fact]
        public void TerminateServerEndsTheProcess()
        {
            using (var server = new Server())
            {
                server.Proxy.TerminateServer();
                Assert.True(server.WaitForExit());
                Assert.True(server.WaitFor("The server is exiting."), server.Output);
            }
        }

        [Fact]
        public void SecondCopyFailsWhileFirstServes()
        {
            using (var first = new Server())
            using (var second = new Server(waitRunning: false))
            {
                // This copy never logs that it runs, which is why it was started with waitRunning
                // false.
                Assert.True(second.WaitForExit());
                Assert.True(second.WaitFor("Failed to start IPC server"), second.Output);
                first.Proxy.Testing();
                Assert.True(first.WaitFor("Ping"));
            }
        }
    }
}
