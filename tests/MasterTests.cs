/*
 * Drives the master exports of the Codec library through the terminal's call path and checks their
 * replies and effects. It covers the trial window kept in a licence date file, starting a listener
 * on a port, the nick handshake with slaves, broadcasting signals, the peek-then-delete log queue
 * and shutdown. Each test uses its own port, and Dispose stops every master and slave the test
 * started.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;
using static MT4.Tests.Terminal;

namespace MT4.Tests
{
    public class MasterTests : IDisposable
    {
        public void Dispose()
        {
            StopAll();
        }

        // the one file that CheckLicense has written into a new ApplicationData folder
        static string DateFile(string configHome)
        {
            // Single throws unless exactly one file exists anywhere under the folder, so a second
            // file written by CheckLicense fails the test here.
            return Directory.GetFiles(configHome, "*", SearchOption.AllDirectories).Single();
        }

        [Fact]
        public void CheckLicense_OfflineTrial_FirstCallWritesTodayAndAcceptsWhileUnder40Days()
        {
            string configHome = AcceptLicense();
            // Only the date prefix is compared, since a time part follows it in the file.
            Assert.StartsWith(DateTime.Now.ToString("yyyy-MM-dd"), File.ReadAllText(DateFile(configHome)));
            // Moving the date 39 days back stays inside the 40-day trial, so CheckLicense still
            // returns 0 and StartServer can then return 1.
            File.WriteAllText(DateFile(configHome), DateTime.Now.AddDays(-39).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal("0", Call("Codec CheckLicense 1001 broker demo 1.0"));
            Assert.Equal("1", Call("Codec StartServer 13001"));
        }

        [Fact]
        public void CheckLicense_DateFileOver40DaysOld_RefusesAndMasterCannotStart()
        {
            string configHome = AcceptLicense();
            // At 41 days back the trial has ended: CheckLicense returns -1 and shows exactly one
            // MessageBox, and StartServer then refuses too, so a failed check blocks the master.
            File.WriteAllText(DateFile(configHome), DateTime.Now.AddDays(-41).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal("-1", Call("Codec CheckLicense 1001 broker demo 1.0"));
            Assert.Equal(new[] { "End of version. Contact with office@vendor.example" }, TakeBoxes());
            Assert.Equal("-1", Call("Codec StartServer 13002"));
        }

        [Fact]
        public void StartServer_BeforeAnyCheckLicense_Refuses()
        {
            // A new AppDomain loads its own copies of the DLLs' static state, in which
            // CheckLicense has never run; the reply comes back through the domain's data slot.
            AppDomain fresh = AppDomain.CreateDomain("fresh", null, AppDomain.CurrentDomain.SetupInformation);
            fresh.DoCallBack(StartServerInThisDomain);
            Assert.Equal("-1", fresh.GetData("result"));
            AppDomain.Unload(fresh);
        }

        /// <summary>
        /// Runs inside the fresh domain, so Call and the Codec statics it reaches are that domain's
        /// copies.
        /// </summary>
        static void StartServerInThisDomain()
        {
            AppDomain.CurrentDomain.SetData("result", Call("Codec StartServer 13003"));
        }

        [Fact]
        public void StartServer_Listens_AndASecondMasterOnThePortIsRefused()
        {
            AcceptLicense();
            Assert.Equal("1", Call("Codec StartServer 13004"));
            // Binding the same port from the test fails while the master listens, which shows the
            // listener is up; a second StartServer on it then returns -1 with one MessageBox.
            Assert.Throws<SocketException>(() => new TcpListener(IPAddress.Any, 13004).Start());
            Assert.Equal("-1", Call("Codec StartServer 13004"));
            Assert.Equal(new[] { "Some MASTER is already in use on this port." }, TakeBoxes());
        }

        [Fact]
        public void Master_AsksNick_SkipsKeepalives_AndRegistersNickCountingUp()
        {
            AcceptLicense();
            Call("Codec StartServer 13005");
            foreach (string nick in new[] { "bob", "ann" })
            {
                // Slaves connect one after the other; the master opens with "nick", skips the two
                // keepalive lines, and numbers nicks from 0 across connections, so bob becomes
                // bob_0 and ann becomes ann_1.
                using (TcpClient slave = new TcpClient("localhost", 13005) { ReceiveTimeout = 5000 })
                {
                    StreamReader reader = new StreamReader(slave.GetStream());
                    StreamWriter writer = new StreamWriter(slave.GetStream()) { AutoFlush = true };
                    Assert.Equal("nick", reader.ReadLine());
                    writer.WriteLine("tttfxa");
                    writer.WriteLine("tttfxa");
                    writer.WriteLine(nick);
                    Assert.Equal("Slave registered in Master", reader.ReadLine());
                }
            }
            // The master's log is drained until ann's line arrives, and bob's line must be among
            // the lines read on the way.
            Assert.Contains("Slave: bob logged as bob_0", ReadUntil("Codec", "Messages", "13005", "Slave: ann logged as ann_1"));
        }

        [Fact]
        public void SendToClients_WritesTheSignalToEverySlave()
        {
            AcceptLicense();
            Call("Codec StartServer 13006");
            // Both slaves connect through the slave library; each slave's queues are keyed by nick
            // followed by port, as in bob13006.
            Call("MT4Slave initialize localhost 13006 bob");
            Call("MT4Slave initialize localhost 13006 ann");
            ReadUntil("MT4Slave", "Signal", "bob13006", "Slave registered in Master");
            ReadUntil("MT4Slave", "Signal", "ann13006", "Slave registered in Master");
            // One SendToClients call must reach each registered slave, arriving after its
            // registration line.
            Call("Codec SendToClients 13006 BUY EURUSD 0.10");
            ReadUntil("MT4Slave", "Signal", "bob13006", "BUY EURUSD 0.10");
            ReadUntil("MT4Slave", "Signal", "ann13006", "BUY EURUSD 0.10");
        }

        [Fact]
        public void MasterLog_PeekThenDelete_OldestFirst_UnknownPortEmpty()
        {
            AcceptLicense();
            Call("Codec StartServer 13007");
            Assert.Equal("True", Call("Codec IsMessages 13007"));
            // GetMessages peeks at the oldest log line without removing it, so two reads give the
            // same line; DeleteMessages drops it and exposes the next one.
            Assert.Equal("Master started on port: 13007", Call("Codec GetMessages 13007"));
            Assert.Equal("Master started on port: 13007", Call("Codec GetMessages 13007"));
            Call("Codec DeleteMessages 13007");
            // The next line may be written later by the listen thread, so this polls for it rather
            // than reading once.
            WaitFor(() => Call("Codec GetMessages 13007") == "Waiting for slave ... ");
            Call("Codec DeleteMessages 13007");
            Assert.Equal("False", Call("Codec IsMessages 13007"));
            Assert.Equal("", Call("Codec GetMessages 13007"));
            // A port with no master reads as an empty log: IsMessages gives False and GetMessages
            // an empty string, not an error.
            Assert.Equal("False", Call("Codec IsMessages 13099"));
            Assert.Equal("", Call("Codec GetMessages 13099"));
        }

        [Fact]
        public void Deinitialize_StopsListening_ClosesSlaves_AndFreesThePort()
        {
            AcceptLicense();
            Call("Codec StartServer 13008");
            using (TcpClient slave = new TcpClient("localhost", 13008) { ReceiveTimeout = 5000 })
            {
                StreamReader reader = new StreamReader(slave.GetStream());
                Assert.Equal("nick", reader.ReadLine());
                new StreamWriter(slave.GetStream()) { AutoFlush = true }.WriteLine("bob");
                Assert.Equal("Slave registered in Master", reader.ReadLine());
                // Deinitialize closes each slave connection, so the pending read ends with null,
                // and it clears the port's log.
                Call("Codec Deinitialize 13008");
                Assert.Null(reader.ReadLine());
            }
            Assert.Equal("False", Call("Codec IsMessages 13008"));
            // Binding the port from the test succeeds only once the old listener has released it;
            // a new master can then start there.
            TcpListener next = new TcpListener(IPAddress.Any, 13008);
            next.Start();
            next.Stop();
            Assert.Equal("1", Call("Codec StartServer 13008"));
        }
    }
}
