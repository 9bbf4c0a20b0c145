using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace Codec
{
    class MasterServer
    {
        TcpListener server;

        // lista (lub hashset?) połączonych slave (KLient)
        List<SlaveClient> slaves = null;

        public int port = 111111;
        bool serverThreadStart = true;
        public int slaveCounter = 0;

        public List<string> log = new List<string>();
        //ctor
        public MasterServer(int port)
        {
            this.port = port;
            slaveCounter = 0;
            slaves = new List<SlaveClient>(); //konieczne podobno przy rozdziale!
        }

        //start servera
        public void Start()
        {
            try
            {
                //tworzenie serwera na porcie port
                server = new TcpListener(IPAddress.Any, port);

                //wystartowanie serwera
                server.Start();
                serverThreadStart = true;

                //wystartowanie watku servera do przyjmowania polaczen
                Thread serverThread = new Thread(serverService);
                lock (log) log.Add("Master started on port: " + port);
                serverThread.Start();

            }
            catch (Exception e)
            {
                //wiadomość w przypadku niepowodzenia w czasie startu servera
                MessageBox.Show("problem in startServer: " + e);
            }
        }

        //service servera odbierający połączenia od slave (client) 
        //uruchamia nowy watek dla client
        void serverService()
        {
            Console.WriteLine("Server mounted, listening to port " + port);

            //petla nieskonczona usług servera 
            while (serverThreadStart)
            {
                try
                {
                    lock (log) log.Add("Waiting for slave ... ");
                    //oczekiwanie na połączenie klienta - synchroniczna
                    TcpClient clientSocket = server.AcceptTcpClient();
                    lock (log) log.Add("There is slave!!!");
                    //tworzenie nowego klienta, ale bez rejestracji na liście 

                    SlaveClient slaveClient = new SlaveClient(clientSocket, this);

                    //tworzenie nowego wątka komunikacji servera z clientem
                    Thread clientThread = new Thread(slaveClient.Run);
                    clientThread.Start();

                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    if (serverThreadStart)
                    {
                        MessageBox.Show("problem in Service: " + e);
                    }
                }
            }
        }


        //deinitialize
        public void Stop()
        {
            serverThreadStart = false;
            server.Stop();

            SlaveClient[] clients;
            lock (slaves)
            {
                clients = slaves.ToArray();
            }

            //zamykamy klientow
            foreach (SlaveClient client in clients)
            {
                client.Disconnect();
            }
        }


        //sendToClients - wszyscy klienci
        public void Broadcast(string message)
        {
            lock (slaves)
            {
                foreach (SlaveClient client in slaves)
                {
                    client.SendLine(message);
                }
            }
        }


        //rejestrowanie client po prawidlowym nicku
        public void AddClient(SlaveClient client)
        {
            lock (slaves)
            {
                slaves.Add(client);
            }
        }

        //deregistration client
        //wyrejestrowanie slave z master
        public void RemoveClient(SlaveClient client)
        {
            lock (slaves)
            {
                slaves.Remove(client);
            }
        }

        
        public bool HasPendingLogs()
        {
            lock (log)
                return log.Count > 0;
        }
        public string PeekLog()
        {
            lock (log)
            {
                if (log.Count > 0)
                {
                    return (log[0]);
                }
                return "";
            }
        }
        public void DequeueLog()
        {
            lock (log)
            {
                if (log.Count > 0)
                {
                    log.RemoveAt(0);
                }
            }
        }
    }
}
