/*
 * Drives the MT4Slave exports through the terminal call path, against either a real Codec master
 * or a TcpListener through which the test plays the master by hand. It covers the connect-and-nick
 * handshake, the refusal of a second client with the same nick and port, and the per-key signal
 * and message queues read by peek then delete. It also covers keepalives and the closing "bye",
 * reconnection after the master stops, and the master dropping a slave that leaves. Queues are
 * keyed by nick followed by port, as in bob13012. The deinitialize export instead takes nick and
 * port as two separate arguments.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;
using static MT4.Tests.Terminal;

namespace MT4.Tests
{
    public class SlaveTests : IDisposable
    {
        public void Dispose()
        {
            StopAll();
        }

        [Fact]
        public void Initialize_ConnectsAndAnswersNick_SameNickAndPortRefused()
        {
            AcceptLicense();
            Call("Codec StartServer 13011");
            // initialize returns 1 once the client is started, and the master's log then shows the
            // nick numbered from 0.
            Assert.Equal("1", Call("MT4Slave initialize localhost 13011 bob"));
            ReadUntil("Codec", "Messages", "13011", "Slave: bob logged as bob_0");
            // A second client with the same nick on the same port is refused with -1 and exactly
            // one MessageBox.
            Assert.Equal("-1", Call("MT4Slave initialize localhost 13011 bob"));
            Assert.Equal(new[] { "This EA is already in use on this nick." }, TakeBoxes());
        }

        [Fact]
        public void Signals_QueuedOldestFirst_PeekThenDelete_UnknownKeyEmpty()
        {
            AcceptLicense();
            Call("Codec StartServer 13012");
            Call("MT4Slave initialize localhost 13012 bob");
            ReadUntil("MT4Slave", "Signal", "bob13012", "Slave registered in Master");
            // Two signals sent back to back queue in arrival order; getSignal peeks at the oldest,
            // so it repeats until deleteSignal removes it.
            Call("Codec SendToClients 13012 BUY EURUSD 0.10");
            Call("Codec SendToClients 13012 SELL EURUSD 0.10");
            WaitFor(() => Call("MT4Slave isSignal bob13012") == "True");
            Assert.Equal("BUY EURUSD 0.10", Call("MT4Slave getSignal bob13012"));
            Assert.Equal("BUY EURUSD 0.10", Call("MT4Slave getSignal bob13012"));
            Call("MT4Slave deleteSignal bob13012");
            // The second signal may not be queued yet after the delete, so this polls before
            // reading it.
            WaitFor(() => Call("MT4Slave isSignal bob13012") == "True");
            Assert.Equal("SELL EURUSD 0.10", Call("MT4Slave getSignal bob13012"));
            Call("MT4Slave deleteSignal bob13012");
            Assert.Equal("False", Call("MT4Slave isSignal bob13012"));
            Assert.Equal("", Call("MT4Slave getSignal bob13012"));
            // A key with no client reads as an empty queue: isSignal gives False and getSignal an
            // empty string.
            Assert.Equal("False", Call("MT4Slave isSignal nobody13012"));
            Assert.Equal("", Call("MT4Slave getSignal nobody13012"));
        }

        [Fact]
        public void Signals_ArrivingWhileTheEaPolls_AllKeptInOrder()
        {
            // The test plays the master itself with no CheckLicense, so only the slave library's
            // listen loop and queue are exercised.
            TcpListener master = new TcpListener(IPAddress.Loopback, 13018);
            master.Start();
            Call("MT4Slave initialize localhost 13018 bob");
            using (TcpClient slave = master.AcceptTcpClient())
            {
                // the listen thread queues a burst of signals while the EA reads and deletes them
                StreamWriter writer = new StreamWriter(slave.GetStream()) { AutoFlush = true };
                // 50000 lines are written from another task while the loop below reads and deletes
                // them. This checks that no signal is lost or reordered when queueing and deleting
                // overlap.
                Task.Run(() => { for (int i = 0; i < 50000; i++) writer.WriteLine("BUY " + i); });
                for (int i = 0; i < 50000; i++)
                {
                    // The signal with index i must be the oldest one queued; the wait covers
                    // signals that have not arrived yet.
                    WaitFor(() => Call("MT4Slave isSignal bob13018") == "True");
                    Assert.Equal("BUY " + i, Call("MT4Slave getSignal bob13018"));
                    Call("MT4Slave deleteSignal bob13018");
                }
                // No MessageBox may have been shown during the burst.
                Assert.Empty(TakeBoxes());
            }
            master.Stop();
        }

        [Fact]
        public void Messages_TellConnectionState_PeekThenDelete()
        {
            AcceptLicense();
            Call("Codec StartServer 13013");
            Call("MT4Slave initialize localhost 13013 bob");
            WaitFor(() => Call("MT4Slave isMessages bob13013") == "True");
            // The first message is the connect attempt with host and port; it stays until deleted,
            // after which "Connected" follows.
            Assert.Equal("Connecting to Master on (localhost, port:13013) ...", Call("MT4Slave getMessages bob13013"));
            Assert.Equal("Connecting to Master on (localhost, port:13013) ...", Call("MT4Slave getMessages bob13013"));
            Call("MT4Slave deleteMessages bob13013");
            WaitFor(() => Call("MT4Slave getMessages bob13013") == "Connected");
            Assert.Equal("", Call("MT4Slave getMessages nobody13013"));

            // no master on the port: the first connect fails and the client gives up
            Call("MT4Slave initialize localhost 13014 bob");
            // Port 13014 has no master, so the failure line must already be in the log by the time
            // the giving-up line arrives.
            Assert.Contains("Problem in connection. Run again.", ReadUntil("MT4Slave", "Messages", "bob13014", "Connection failed. Try again."));
        }

        [Fact]
        public void Slave_SendsKeepalives_AndByeWhenDeinitialized()
        {
            TcpListener master = new TcpListener(IPAddress.Loopback, 13015);
            master.Start();
            Call("MT4Slave initialize localhost 13015 bob");
            // Accepting asynchronously with a five-second wait makes a slave that never connects
            // fail the test rather than hang it.
            Task<TcpClient> accept = master.AcceptTcpClientAsync();
            Assert.True(accept.Wait(5000));
            using (TcpClient slave = accept.Result)
            {
                // The 16-second read timeout bounds each wait for the nick, keepalive and "bye"
                // lines, so a silent slave ends in an IOException.
                slave.ReceiveTimeout = 16000;
                StreamReader reader = new StreamReader(slave.GetStream());
                StreamWriter writer = new StreamWriter(slave.GetStream()) { AutoFlush = true };
                // The slave answers "nick" with its nick and then sends a keepalive line.
                writer.WriteLine("nick");
                Assert.Equal("bob", reader.ReadLine());
                Assert.Equal("tttfxa", reader.ReadLine());
                // deinitialize runs on its own task so the test can read "bye" and answer while it
                // runs; it must return within five seconds once the socket closes.
                Task deinitialize = Task.Run(() => Call("MT4Slave deinitialize bob 13015"));
                Assert.Equal("bye", reader.ReadLine());
                // a signal that comes after "bye" ends the listen loop; the slave closes its socket all the same
                writer.WriteLine("BUY EURUSD 0.10");
                Assert.Null(reader.ReadLine());
                Assert.True(deinitialize.Wait(5000));
            }
            master.Stop();
        }

        [Fact]
        public void Slave_RetriesWhileMasterIsGone_ReconnectsAndRegistersAnew()
        {
            // After the master stops, the slave keeps retrying and logs each failure. A new master
            // on the same port gets it back, registered again as bob_0, and signals flow once
            // more.
            AcceptLicense();
            Call("Codec StartServer 13016");
            Call("MT4Slave initialize localhost 13016 bob");
            ReadUntil("Codec", "Messages", "13016", "Slave: bob logged as bob_0");
            Call("Codec Deinitialize 13016");
            ReadUntil("MT4Slave", "Messages", "bob13016", "Reconnection failed");
            Call("Codec StartServer 13016");
            ReadUntil("MT4Slave", "Messages", "bob13016", "Reconnected");
            ReadUntil("Codec", "Messages", "13016", "Slave: bob logged as bob_0");
            Call("Codec SendToClients 13016 BUY EURUSD 0.10");
            ReadUntil("MT4Slave", "Signal", "bob13016", "BUY EURUSD 0.10");
        }

        [Fact]
        public void Deinitialize_SaysBye_MasterDropsSlave_KeyFreed()
        {
            AcceptLicense();
            Call("Codec StartServer 13017");
            Call("MT4Slave initialize localhost 13017 bob");
            ReadUntil("Codec", "Messages", "13017", "Slave: bob logged as bob_0");
            // The slave's "bye" makes the master log the numbered nick as disconnected, and it
            // frees the slave's key, so its message queue then reads empty.
            Call("MT4Slave deinitialize bob 13017");
            ReadUntil("Codec", "Messages", "13017", "Slave: bob_0 disconnected");
            Assert.Equal("False", Call("MT4Slave isMessages bob13017"));
        }
    }
}
