/*
 * Maintains one line-based TCP connection to a master on a background thread. Incoming lines are
 * queued as signals, except the line "nick", which is answered with the nickname. Status text is
 * queued for the caller as messages. A read failure closes the connection and, while keepConnected
 * stays true, reconnects after five seconds, repeating until it succeeds or stop is requested. A
 * second thread, started after the first successful connect, periodically probes the socket and
 * writes a line to the master. Callers consume both queues by peeking at the head and then
 * removing it, each under that list's own lock.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Windows.Forms;



namespace MT4Slave
{
    public class OneClient
    {
        /// <summary>
        /// These four are replaced by the listen thread on each reconnect, and the check thread and
        /// stopClient read whichever instances are current at the time.
        /// </summary>
        TcpClient client;
        System.IO.Stream strm;
        StreamReader rdr;
        StreamWriter wtr;
        Thread thrListen;

        public string host = "localhost";
        public int port = 12987;

        private string nickname = "trader";

        /// <summary>
        /// Loop flag shared by the listen and check threads. stopClient clears it so that a failed
        /// read ends the loop instead of reconnecting.
        /// </summary>
        private bool keepConnected = true;

        public bool working = true;

        /// <summary>
        /// FIFO queues filled by the listen thread and drained by MainDll's poll exports. Index 0
        /// is always the oldest item.
        /// </summary>
        public List<string> signalsList = new List<string>();
        public List<string> messagesList = new List<string>();

        public OneClient(string host, int port, string nick)
        {
            this.host = host;
            this.port = port;
            nickname = nick;

        }

        public void startClient()
        {

            thrListen = new Thread(new ThreadStart(this.mainLoop));
            thrListen.Start();


        }

        /// <summary>
        /// Order matters here. The flag is cleared first so that the read failure caused by the
        /// closing socket is not followed by a reconnect. Then "bye" is sent, the thread is given
        /// five seconds, and the socket is closed.
        /// </summary>
        public void stopClient()
        {
            try
            {
                keepConnected = false;
                if (wtr != null && client != null)
                    if (client.Connected)
                        lock (wtr) wtr.WriteLine("bye");

                if (thrListen != null)
                {
                    thrListen.Join(5000);
                    if (thrListen.IsAlive)
                    {
                        Console.WriteLine("Listen thread has been aborted...");
                        thrListen.Abort();
                    }
                }
                // A loop that ended on a signal line, or was aborted, has not closed the socket.
                if (client != null) client.Close();

                lock (messagesList) messagesList.Add("Client " + nickname + " stoped.");
            }
            catch (Exception e)
            {
                MessageBox.Show("problem in stopClient: " + e);

            }

        }

        /// <summary>
        /// Runs on thrListen. If the first connect fails, keepConnected is false, the loop is
        /// skipped, and only status messages are queued.
        /// </summary>
        public void mainLoop()
        {

            working = true;
            keepConnected = true;
            String data;
            
            
            try
            {
                Console.WriteLine("Connecting to Master on (" + host + ", port:" + port + ")");
                lock (messagesList) messagesList.Add("Connecting to Master on (" + host + ", port:" + port + ") ...");
                client = new TcpClient(host, port);
                strm = client.GetStream();
                rdr = new StreamReader(strm);
                wtr = new StreamWriter(strm);
                wtr.AutoFlush = true;
                if(client.Connected)
                {
                    Console.WriteLine("Connected");
                    lock (messagesList) messagesList.Add("Connected");
                    keepConnected = true;
                    // The check thread is started only here, on the first successful connect, and
                    // not on later reconnects. It keeps running only while keepConnected stays
                    // true.
                    Thread thrConnCheck = new Thread(new ThreadStart(checkConnectionLoop));
                    thrConnCheck.Start();
                }else
                    keepConnected=false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                lock (messagesList) messagesList.Add("Problem in connection. Run again.");
                keepConnected = false;
            }


            while (keepConnected)
            {
                try
                {

                    // ReadLine returns null when the master closes the stream. The Equals call
                    // then throws, and that sends control into the reconnect branch below.
                    data = rdr.ReadLine();
                    if (data.Equals("nick"))
                    {
                        // Writes are locked on wtr because the check thread and stopClient also
                        // write to the same writer.
                        lock (wtr) wtr.WriteLine(nickname);

                    }
                    else
                    {
                        lock (signalsList) signalsList.Add(data);

                    }

                }
                catch (Exception e)
                {
                    Console.WriteLine("Problem with Server connection: " + e.Message);
                    lock (messagesList) messagesList.Add("Problem with Server connection.");
                    try
                    {
                        rdr.Close();
                        wtr.Close();
                        client.Close();
                        // Checked again after the failure so that a stop in progress does not
                        // trigger a five-second sleep and a new connection.
                        if (keepConnected)
                        {
                            Thread.Sleep(5000);
                            Console.WriteLine("Try to recconnect...");
                            lock (messagesList) messagesList.Add("Try to recconnect...");
                            client = new TcpClient(host, port);
                            strm = client.GetStream();
                            rdr = new StreamReader(strm);
                            wtr = new StreamWriter(strm);
                            wtr.AutoFlush = true;
                            Console.WriteLine("Reconnected");
                            lock (messagesList) messagesList.Add("Reconnected");

                        }
                    }
                    catch (Exception ee)
                    {
                        Console.WriteLine("Reconnection failed:  " + ee.Message);
                        lock (messagesList) messagesList.Add("Reconnection failed");

                    }

                }

            }//while
            
            lock (messagesList) messagesList.Add("Connection failed. Try again.");
            

        }//mainLoop

        /// <summary>
        /// Each pass sleeps 7 plus 7 seconds, so the thread may notice a stop up to about 14
        /// seconds late.
        /// </summary>
        private void checkConnectionLoop()
        {


            while (keepConnected)
            {

                Thread.Sleep(7000);
                
                if(client!=null)
                {
                    Boolean blockingState = client.Client.Blocking;
                    try
                    {
                        byte[] probe = new byte[1];

                        // A zero-byte non-blocking Send checks the socket state without sending
                        // data. WouldBlock is treated as still connected.
                        client.Client.Blocking = false;
                        client.Client.Send(probe, 0, SocketFlags.None);
                        lock (wtr) wtr.WriteLine("tttfxa");
                        
                    }
                    catch (SocketException e)
                    {
                        if (e.SocketErrorCode == SocketError.WouldBlock)
                            Console.WriteLine("Still Connected, but the Send would block");
                        else
                        {
                            Console.WriteLine("Disconnected: error code {0}!", e.NativeErrorCode);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Exception in check "+e.Message);
                    }
                    finally
                    {
                        try
                        {
                            // The original blocking mode is restored even after a failure, because
                            // the listen thread's ReadLine relies on the same socket.
                            client.Client.Blocking = blockingState;
                        }catch(Exception e)
                        {
                            Console.WriteLine("Exception in check 2: " + e.Message);
                        }
                    }
                }else
                {
                    Console.WriteLine("client = null");
                }

                Thread.Sleep(7000);


            }



        }


        public bool isSignal()
        {
            // The listen thread adds items meanwhile, under the same lock.
            lock (signalsList)
                return signalsList.Count > 0;
        }

        /// <summary>
        /// Returns the head without removing it, or an empty string when the queue is empty. The
        /// caller removes the head with deleteSignal.
        /// </summary>
        public string getSignal()
        {
            lock (signalsList)
            {
                if (signalsList.Count > 0)
                {
                    return signalsList[0];

                }
                else return "";
            }
        }

        /// <summary>
        /// Removes only the head, so a get followed by a delete consumes exactly one line. On an
        /// empty queue it does nothing.
        /// </summary>
        public void deleteSignal()
        {
            lock (signalsList)
            {
                if (signalsList.Count > 0)
                {
                    signalsList.RemoveAt(0);
                }
            }
        }

        public bool isMessages()
        {
            lock (messagesList)
                return messagesList.Count > 0;
        }

        /// <summary>
        /// Same peek contract as getSignal, applied to the status messages.
        /// </summary>
        public string getMessages()
        {
            lock (messagesList)
            {
                if (messagesList.Count > 0)
                {
                    return messagesList[0];
                }
                else return "";
            }
        }

        public void deleteMessages()
        {
            lock (messagesList)
            {
                if (messagesList.Count > 0)
                {
                    messagesList.RemoveAt(0);
                }
            }
        }

    }//OneClient

}//namespace
