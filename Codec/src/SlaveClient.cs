/*
 * Serves one connected slave on its own thread. It asks for a nickname, registers the connection
 * with its MasterServer under a numbered nick, and then blocks reading lines until the peer sends
 * bye, closes the stream or a read fails. SendLine is called from the master's Broadcast while Run
 * reads, so writing and reading go through a separate StreamWriter and StreamReader over the same
 * network stream. When a read fails or the peer leaves, the client is removed from the master's
 * list before its socket closes.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Codec
{
    class SlaveClient
    {
        TcpClient socket; //socket
        Stream stream; //input

        StreamReader sr; //reader
        StreamWriter sw; //writer

        //master, w ktorym rejestrujemy client (slave)
        MasterServer server = null;

        string originalNick = null;
        string nick = "";

        bool isWork = false;

        public SlaveClient(TcpClient client, MasterServer serverInstance)
        {
            server = serverInstance;

            socket = client;

            stream = client.GetStream();

            sr = new StreamReader(stream);
            sw = new StreamWriter(stream);
            // AutoFlush pushes each WriteLine out at once; the nick prompt and broadcasts rely on
            // it, since nothing else flushes.
            sw.AutoFlush = true;
        }

        //write to client
        public void SendLine(string info)
        {
            try
            {
                //wyslanie do client info
                sw.WriteLine(info);
            }
            catch (Exception ex) { Console.WriteLine("Server write to client " + nick + " problem: " + ex); }
        }
        //close socket
        public void Disconnect()
        {
            try
            {
                isWork = false;

                sw.Close();
                sr.Close();
                socket.Close();
            }
            catch (Exception e) { Console.WriteLine("Server close socket problem: " + e.Message); }
        }
        
        bool RegisterClient()
        {
            try
            {
                //pierwsza wiadomość od klienta
                sw.WriteLine("nick");
                string line = sr.ReadLine();

                // Lines equal to tttfxa before the nick are skipped. A closed stream makes
                // ReadLine return null, and the Equals call then throws, which the catch turns
                // into a failed registration.
                while (line.Equals("tttfxa"))
                      line = sr.ReadLine();

                originalNick = line;
                //rejestracja client
                nick = originalNick + "_" + (Interlocked.Increment(ref server.slaveCounter) - 1);

                server.AddClient(this);
                lock (server.log) server.log.Add("Slave: " + originalNick + " logged as " + nick);
                //ustawienie flagi pracy clienta - jak prawda to dodajemy do listy (clients) 
                isWork = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("Server  register client problem: " + e); MessageBox.Show("Server  register client problem " + nick + " (registerClient): " + e);
                return false;
            }

            return true;
        }

        public void Run()
        {
            try
            {
                
                     if (RegisterClient())
                    {
                        //odesłanie komunikatu do clienta, że jest już w grupie Master
                        sw.WriteLine("Slave registered in Master");


                        // Disconnect clears isWork, so a master Stop ends this loop once the
                        // blocked ReadLine fails.
                        while (isWork)
                        {
                            string response = "";
                            try
                            {



                                response = sr.ReadLine();

                            }
                            catch (Exception ex)
                            {
                                lock (server.log) server.log.Add("disconnect with: " + nick);
                                server.RemoveClient(this);
                                Disconnect();
                                break;
                            }
                            if (response == null || response.Equals("bye"))
                            {
                                lock (server.log) server.log.Add("Slave: " + nick + " disconnected");


                                server.RemoveClient(this);

                                Disconnect();
                                break;
                            }
                        }
                    }
                    else
                    {
                        //odesłanie komunikatu do clienta, że nie został zarejestrowany
                        sw.WriteLine("Slave not Registered in Master");
                        Disconnect();
                    }


            }
            catch (Exception e)
            {
                MessageBox.Show("Critical error for Client " + nick + " (run): " + e);
            }
        }
    }
}
