/*
 * Exposes a per-connection client to native callers through stdcall exports, keeping each client
 * in a shared dictionary under the key nick + port. A caller first calls initialize, which starts
 * a client's background connection. It then polls with that same key: isSignal, then getSignal,
 * then deleteSignal, and likewise for the message queue. Finally it calls deinitialize with nick
 * and port. Every export catches its own exceptions, shows them in a message box, and returns a
 * default value instead of letting them cross into the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using RGiesecke.DllExport;


namespace MT4Slave
{

    public class MainDll
    {
        /// <summary>
        /// Keyed by nick + port; the poll functions expect the caller to pass that same
        /// concatenated key. Lookups take the same lock as initialize and deinitialize.
        /// </summary>
        public static Dictionary<String, OneClient> clientsList = new Dictionary<String, OneClient>();


		/// <summary>
		/// Returns 1 once the client's thread has started, which does not mean the connection is
		/// up, since the connection is made on that thread. A duplicate key returns -1 at once
		/// without retrying. Other failures are retried up to four times, one second apart, before
		/// returning -1.
		/// </summary>
		[DllExport("initialize", CallingConvention = CallingConvention.StdCall)]
		private static int Initialize([MarshalAs(UnmanagedType.LPWStr)] string host, int port, [MarshalAs(UnmanagedType.LPWStr)] string nick)
		{
			for (int attempt = 0; attempt < 4; attempt++)
			{
				try
				{
					OneClient oneClient = new OneClient(host, port, nick);
					// Build the key the same way the poll exports expect it, for example nick
					// "trader" and port 12987 give "trader12987".
					if (clientsList.ContainsKey(nick + port))
					{
						MessageBox.Show("This EA is already in use on this nick.");
						return -1;
					}
					lock (clientsList)
					{
						clientsList.Add(nick + port, oneClient);
						// If the thread cannot start, the entry is removed before rethrowing, so
						// the retry's duplicate check does not reject its own leftover entry.
						try { oneClient.startClient(); }
						catch { clientsList.Remove(nick + port); throw; }
					}
					return 1;
				}
				catch (Exception ex)
				{
					MessageBox.Show("initialize problem : " + ex);
					Thread.Sleep(1000);
				}
			}
			return -1;
		}

        /// <summary>
        /// Returns false both for an unknown key and for a caught exception.
        /// </summary>
        [DllExport("isSignal", CallingConvention = CallingConvention.StdCall)]
        private static bool IsSignal([MarshalAs(UnmanagedType.LPWStr)] string key)
        {
            try
            {
                lock (clientsList)
                {
                    if (clientsList.ContainsKey(key))
                    {
                        return clientsList[key].isSignal();
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("isSignal problem" + ex);
            }
            return false;
        }

		/// <summary>
		/// Peeks at the oldest signal without removing it, so repeated calls return the same text
		/// until deleteSignal is called. Returns an empty string when the key is unknown or the
		/// queue is empty.
		/// </summary>
		[DllExport("getSignal", CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.LPTStr)]
		private static string GetSignal([MarshalAs(UnmanagedType.LPWStr)] string key)
		{
			string text = "";
			try
			{
				lock (clientsList)
				{
					if (clientsList.ContainsKey(key))
					{
						text = clientsList[key].getSignal();
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("getSignal problem : " + ex);
			}
			return text;
		}

        /// <summary>
        /// Drops the oldest signal. An unknown key or an empty queue does nothing.
        /// </summary>
        [DllExport("deleteSignal", CallingConvention = CallingConvention.StdCall)]
        private static void DeleteSignal([MarshalAs(UnmanagedType.LPWStr)] string key)
        {
            try
            {
                lock (clientsList)
                {
                    if (clientsList.ContainsKey(key))
                    {
                        clientsList[key].deleteSignal();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("deleteSignal problem: " + ex);
            }
        }

        [DllExport("isMessages", CallingConvention = CallingConvention.StdCall)]
        private static bool IsMessages([MarshalAs(UnmanagedType.LPWStr)] string key)
        {
            try
            {
                lock (clientsList)
                {
                    if (clientsList.ContainsKey(key))
                    {
                        return clientsList[key].isMessages();
                    }
                }

            }
            catch (Exception ex)
            {
                MessageBox.Show("isMessages problem: " + ex);
            }
            return false;
        }

		/// <summary>
		/// Same peek-only contract as getSignal, applied to the status-message queue.
		/// </summary>
		[DllExport("getMessages", CallingConvention = CallingConvention.StdCall)]
		[return: MarshalAs(UnmanagedType.LPTStr)]
		private static string GetMessages([MarshalAs(UnmanagedType.LPWStr)] string key)
		{
			string text = "";
			try
			{
				lock (clientsList)
				{
					if (clientsList.ContainsKey(key))
					{
						text = clientsList[key].getMessages();
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("getMessages problem : " + ex);
			}
			return text;
		}

        [DllExport("deleteMessages", CallingConvention = CallingConvention.StdCall)]
        private static void DeleteMessages([MarshalAs(UnmanagedType.LPWStr)] string key)
        {
            try
            {
                lock (clientsList)
                {
                    if (clientsList.ContainsKey(key))
                    {
                        clientsList[key].deleteMessages();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("deleteMessages problem: " + ex);
            }
        }

		/// <summary>
		/// Takes nick and port separately and joins them into the same key that initialize built.
		/// </summary>
		[DllExport("deinitialize", CallingConvention = CallingConvention.StdCall)]
		private static void Deinitialize([MarshalAs(UnmanagedType.LPWStr)] string nick, int port)
		{
			try
			{
				if (clientsList.ContainsKey(nick + port))
				{
					lock (clientsList)
					{
						// stopClient can wait up to five seconds for the listen thread while the
						// lock is held, so polls for every key are delayed during that time.
						clientsList[nick + port].stopClient();
						clientsList.Remove(nick + port);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("deinitialize problem : " + ex);
			}
		}
	}
}
