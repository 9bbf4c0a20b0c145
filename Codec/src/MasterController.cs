/*
 * Exposes stdcall functions from a .NET library to a native host so that it can run one TCP
 * broadcast server per port, send text lines to the connected slaves, and drain each server's log
 * queue one entry at a time. Running servers live in a static dictionary keyed by port.
 * StartServer does nothing until CheckLicense has set the shared isLicenseAccepted flag, so the
 * host has to call CheckLicense first. CheckLicense posts form data to a web endpoint, branches on
 * the returned lines to show trial, purchase, expiry, update and news dialogs, and returns 0 to
 * continue or -1 to stop. Log draining takes three calls in order: IsMessages, then GetMessages,
 * which only peeks, then DeleteMessages.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Configuration;
using System.Management;
using MT4Master;
using System.Globalization;
using RGiesecke.DllExport;

namespace Codec
{
    /// <summary>
    /// Static holder for the running servers and the licence state; the host never creates an
    /// instance and only calls the exported static methods.
    /// </summary>
    class MasterController
    {
        //info o uruchomionych (wlaczonych) serwerach
        private static Dictionary<int, MasterServer> servers = new Dictionary<int, MasterServer>();

        /// <summary>
        /// Assigned only inside LicenseAcceptanceManager, so it stays null until that method runs.
        /// </summary>
        public static LicenseAcceptedManager licenseManager = null;
        #region exported function


        //startServer
        [DllExport(CallingConvention.StdCall)]
        private static int StartServer(int port)
        {
            // Returns 1 once the server is registered and started, otherwise -1. When
            // isLicenseAccepted is false the method falls through to -1 without any dialog. A port
            // already in the dictionary shows a message, and any exception shows a message and
            // pauses one second before returning.
            try
            {
                if (isLicenseAccepted)
                {
                    if (servers.ContainsKey(port))
                    {
                        MessageBox.Show("Some MASTER is already in use on this port.");
                        return -1;
                    }

                    // The server is added to the dictionary before Start is called.
                    // MasterServer.Start reports its own failures instead of throwing, so this
                    // method returns 1 and the port entry stays until Deinitialize removes it.
                    MasterServer server = new MasterServer(port);
                    lock (servers) servers.Add(port, server);
                    server.Start();
                    return 1;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("initialize problem : " + ex);
                Thread.Sleep(1000);
            }
            return -1;
        }

        ///deinitiaization
        [DllExport(CallingConvention.StdCall)]
        private static void Deinitialize(int port)
        {
            try
            {
                // An unknown port is ignored. Stop runs inside the dictionary lock, so other
                // exported calls for any port wait until every slave of this server has been
                // disconnected.
                lock (servers)
                {
                    if (servers.ContainsKey(port))
                    {
                        // Stop runs before Remove; if Stop throws, the catch shows a message and
                        // the entry stays in the dictionary.
                        servers[port].Stop();
                        servers.Remove(port);
                    }
                }

            }
            catch (Exception ex) { MessageBox.Show("deinitialize problem : " + ex); }

        }
        //sendToClients
        [DllExport(CallingConvention.StdCall)]
        private static void SendToClients(int port, [MarshalAs(UnmanagedType.LPWStr)] string msg)
        {
            try
            {
                // The host passes the text as a UTF-16 pointer. Broadcast writes it as one line to
                // each registered slave while the dictionary lock and the server's slave-list lock
                // are both held. An unknown port is a silent no-op.
                lock (servers)
                {
                    if (servers.ContainsKey(port))
                    {
                        servers[port].Broadcast(msg);
                        return;
                    }
                }
            }
            catch (Exception ex) { MessageBox.Show("sendToClients problem : " + ex); }
            return;
        }
        [DllExport(CallingConvention.StdCall)]
        private static bool IsMessages(int port)
        {
            // Reports whether the port's log queue holds entries; an unknown port or an exception
            // gives false, which lets a polling loop on the host stop.
            try
            {
                lock (servers)
                {
                    if (servers.ContainsKey(port))
                    {
                        return servers[port].HasPendingLogs();
                    }
                }

            }
            catch (Exception ex) { MessageBox.Show("isMessages problem: " + ex); }
            return false;
        }
        //getMessages


        [DllExport(CallingConvention.StdCall)]
        [return: MarshalAs(UnmanagedType.LPTStr)]
        private static string GetMessages(int port)
        {
            // Starts empty, so an unknown port, an empty queue or an exception all hand the host
            // an empty string.
            String msg = "";
            try
            {
                lock (servers)
                {
                    if (servers.ContainsKey(port))
                    {
                        // PeekLog returns the oldest entry without removing it, so the host gets
                        // the same entry again until DeleteMessages is called.
                        msg = servers[port].PeekLog();
                    }
                }

            }
            catch (Exception ex) { MessageBox.Show("getMessages problem : " + ex); }
            return msg;
        }

        //deleteMessages
        [DllExport(CallingConvention.StdCall)]
        private static void DeleteMessages(int port)
        {
            try
            {
                lock (servers)
                {
                    if (servers.ContainsKey(port))
                    {
                        // Drops the oldest entry only; calling this without a GetMessages before
                        // it discards a line that was never read.
                        servers[port].DequeueLog();
                    }
                }

            }
            catch (Exception ex) { MessageBox.Show("deleteMessages problem: " + ex); }

        }
        #endregion

        /// <summary>
        /// Set true at the start of each CheckLicense call and cleared on the expired-licence and
        /// product-off paths; StartServer refuses to start servers while it is false.
        /// </summary>
        private static bool isLicenseAccepted = false;

        /// <summary>
        /// The Polish and English purchase pages; CheckLicense picks one through isPolish.
        /// </summary>
        static string affliate_url = "http://vendor.example/produkt/mt4-copier/";
        static string affliate_url_en = "http://vendor.example/en/product/mt4-copier/";
        /// <summary>
        /// Caption of every dialog that CheckLicense shows.
        /// </summary>
        private static string message_window_title = "RalsaNix MT4 Copier - vendor.example";
        /// <summary>
        /// Sent as the codename field in the check, add, update and news requests, and used as the
        /// base name of the local timestamp file.
        /// </summary>
        private static string codename = "RALSANIXMT4COPIER";
        /// <summary>
        /// Shared instance that CheckLicense sets to SetFlag(true)/SetState(1) before the web
        /// check, and to SetFlag(false)/SetState(-1) when it refuses use.
        /// </summary>
        private static StringDecoder license = new StringDecoder();
        #region Licence manager
        /// <summary>
        /// Returns true when the acceptance list already has entries, or once the user confirms the
        /// licence form, which appends true and saves. It returns false when the form ends with any
        /// other result. A FileNotFoundException leads to rewriting the per-user config file and
        /// still ends with true.
        /// </summary>
        static bool LicenseAcceptanceManager()
        {
            // Normally still false when the catch block runs, so the entry appended there is
            // false.
            bool lane = false;
            try
            {
                licenseManager = new LicenseAcceptedManager();
                licenseManager.Reload();

                // An empty list means no stored acceptance. Upgrade and a second Reload are tried
                // before prompting, so a list that Upgrade fills skips the form.
                if (licenseManager.InitializeList.Count == 0)
                {
                    //jeszcze raz - dla updaterow
                    licenseManager.Upgrade();
                    licenseManager.Reload();
                    if (licenseManager.InitializeList.Count == 0)
                    { 
                        // Modal form; only DialogResult.OK counts as acceptance, and any other
                        // result returns false without saving.
                        LicenseForm lf = new LicenseForm();
                        DialogResult result = lf.ShowDialog();

                        if (result == DialogResult.OK)
                        {
                            lane = true;
                            licenseManager.InitializeList.Add(true);
                            licenseManager.Save();
                            return true;
                        }
                  
                    return false;
                    }
                    return true;
                }
            }
            catch (FileNotFoundException ex)
            {
                //0902 try update
                try
                {
                    // Path of the roaming-and-local user config file. The whole file is read into
                    // memory first because the StreamWriter opened next truncates it.
                    string filepath = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                    string txt = "";
                    using (StreamReader str = new StreamReader(filepath))
                    {
                        txt = str.ReadToEnd();
                    }
                    //korekcja pliku, zamieniamy na nowa sekcje wersje
                    using (StreamWriter stw = new StreamWriter(filepath))
                    {
                        string st = "System.Configuration.UserSettingsGroup, System, Version=";
                        int i = txt.IndexOf(st) + st.Length;
                        string version = txt.Substring(i, txt.IndexOf(",", i) - i);

                        string newVerGroup = "System.Configuration.UserSettingsGroup, System, Version=2.0.0.0";
                        txt = txt.Replace(st + version, newVerGroup);

                        stw.Write(txt);
                    }
                    // Uses whatever licenseManager instance was created before the exception and
                    // appends the value of lane.
                    licenseManager.InitializeList.Add(lane);
                    licenseManager.Save();
                }
                catch (Exception ex2)
                {
                    // A failure during the repair is shown to the user, and the method still
                    // returns true.
                    MessageBox.Show(ex2.ToString());


                }

                
            }
            
            return true;
        }

        #endregion
        /// <summary>
        /// Posts data as a form body and returns the response split into lines. Any exception,
        /// including a failed connection or an HTTP error status raised by GetResponse, gives null,
        /// which CheckLicense treats as "could not check".
        /// </summary>
        static List<string> sendToWeb(string data)
        {
            try
            {
                // Enables TLS 1.0, 1.1 and 1.2 on the process-wide ServicePointManager before each
                // request.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                       SecurityProtocolType.Tls11 |
                       SecurityProtocolType.Tls12;

                string url = ("https://vendor.example/licence.php/");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                // Each request uses HTTP/1.0 and its own connection.
                request.KeepAlive = false;
                request.ProtocolVersion = HttpVersion.Version10;
                request.Method = "POST";
                

                // turn our request string into a byte stream
                byte[] postBytes = Encoding.ASCII.GetBytes(data);

                // this is important - make sure you specify type this way
                request.ContentType = "application/x-www-form-urlencoded";
                // ContentLength has to match the bytes written below. ASCII encoding turns any
                // non-ASCII character in the fields into '?'.
                request.ContentLength = postBytes.Length;
                Stream requestStream = request.GetRequestStream();

                // now send it
                requestStream.Write(postBytes, 0, postBytes.Length);
                requestStream.Close();

                // grab the response
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                Stream dataStream = response.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);

                List<string> msgs = new List<string>();
                // Peek returns -1 at the end of the stream, so every line is read; an empty body
                // gives an empty list rather than null.
                while (reader.Peek() >= 0)
                {
                    msgs.Add(reader.ReadLine());

                }
                reader.Close();
                dataStream.Close();
                response.Close();
                return msgs;
            }
            catch (Exception)
            {

            }
            return null;
        }

        /// <summary>
        /// Returns 0 when the host may continue and -1 when it should stop. A -1 also follows every
        /// dialog where the user chose to open a purchase or download link. The flow runs as
        /// follows: the check request decides between the NEW and CHECK paths or the offline
        /// fallback, the licence dialogs then set isAccept or return, and an accepted user finally
        /// gets the update and news requests.
        /// </summary>
        [DllExport(CallingConvention.StdCall)]
        private static int CheckLicense([MarshalAs(UnmanagedType.LPTStr)] string acc, [MarshalAs(UnmanagedType.LPTStr)] string brocker,
            [MarshalAs(UnmanagedType.LPTStr)] string type, [MarshalAs(UnmanagedType.LPTStr)] string version)
        {
            // Set before any check, so a path that never clears it leaves StartServer enabled even
            // when it returns -1.
            isLicenseAccepted = true;
            // Serial number of the first physical medium that WMI reports, or empty. It is sent
            // with the check, add and news requests.
            string hardwareID = getIdentifier();

            // Stays CHECK unless the server answers userError, which switches to NEW and the
            // trial-registration dialog.
            string status = "CHECK";

            bool isLic = false;
            bool isBuy = false;

            // Defaults to -1. A CHECK status without a parsed day count, such as an unknown first
            // line, therefore lands in an expired-licence branch.
            int daysLeft = -1;
            bool isVisitStore = false;

            bool isPolish = false;
            bool isAccept = false;

            string filename = codename + ".txt";
            // The timestamp file lives in the roaming application-data folder. Each successful
            // online check overwrites it with the current time, and the offline path counts 40
            // days from it.
            string path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "/RalsaNixData/";

            // Form body of the check request; the first line of the reply picks the branch below.
            string transferByte = "proc=check&acc=" + acc + "&brocker=" + brocker + "&codename=" + codename + "&hardwareID="
                + hardwareID + "&type=" + type;

            // The same pattern is used for writing and for ParseExact, so the two must stay
            // identical.
            string formatDate = "yyyy-MM-dd HH:mm:ss";

            license.SetFlag(true);
            license.SetState(1);

            // A null or empty reply means the server could not be reached and takes the offline
            // branch.
            List<string> response = sendToWeb(transferByte);

            if (response != null && response.Count > 0)
            {
                // userError marks an account the server does not know yet; the timestamp is
                // refreshed and the NEW dialog follows.
                if (response[0].Equals("userError"))
                {
                    status = "NEW";

                    //UPDATE BLOCK
                    try
                    {
                        if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                        // Overwrites the file with the current time, which restarts the offline
                        // window.
                        StreamWriter wr = new StreamWriter(path + filename);

                        wr.Write(DateTime.Now.ToString(formatDate));
                        wr.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else if (response[0].Equals("check") && response.Count > 5)
                {
                    // A check reply needs at least six lines: [1] licensed flag, [2] bought flag,
                    // [3] days left, [5] store-visit flag. Line [4] is not read.
                    if (response[1].Equals("1")) isLic = true;
                    if (response[2].Equals("1")) isBuy = true;

                    // Convert.ToInt32 parses the day count; a value of 7000 or more is later shown
                    // as a licence with no end.
                    daysLeft = Convert.ToInt32(response[3]);

                    if (response[5].Equals("1")) isVisitStore = true;

                    //UPDATE BLOCK
                    try
                    {
                        if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                        // Same timestamp refresh as in the userError branch.
                        StreamWriter wr = new StreamWriter(path + filename);

                        wr.Write(DateTime.Now.ToString(formatDate));
                        wr.Close();
                    }
                    catch (Exception ex)
                    {
                    }
                }
                else
                {
                }
            }
            else
            {
                //jesli niemozliwe sprawdzenie, nie ma 
                isLic = true;
                // Offline, the user is treated as licensed and paid with 10 days left. The renewed
                // branch below then accepts without a dialog, because isVisitStore is false and 10
                // is not below 8.
                isBuy = true;
                daysLeft = 10;

                try
                {
                    // The first offline run records the current time; later offline runs measure
                    // 40 days from the stored time.
                    if (!File.Exists(path + filename))
                    {
                        if (!Directory.Exists(path)) { Directory.CreateDirectory(path); }
                        StreamWriter wr = new StreamWriter(path + filename);

                        wr.Write(DateTime.Now.ToString(formatDate));
                        wr.Close();
                    }
                    else
                    {
                        StreamReader gr = new StreamReader(path + filename);
                        string date = gr.ReadToEnd();
                        DateTime _date = DateTime.ParseExact(date, formatDate, null);
                        DateTime nowt = DateTime.Now;

                        // Example: a stored time T becomes T plus 40 days, and once now is later
                        // than that, CompareTo is negative and the run is refused.
                        TimeSpan _timeSpan = new TimeSpan(40, 0, 0, 0); //dni, h, m, s
                        _date = _date.Add(_timeSpan);

                        gr.Close();

                        if (_date.CompareTo(nowt) < 0)
                        {
                            //wyswietl info o wygasnieciu
                            license.SetFlag(false);
                            // Clears the licence state and the StartServer flag before showing the
                            // expiry notice and returning -1.
                            license.SetState(-1);
                            MessageBox.Show("End of version. Contact with office@vendor.example");
                            isLicenseAccepted = false;
                            return -1;

                        }
                    }


                }
                catch (Exception ex)
                {
                }
            }

            // Only the exact culture names pl-PL and pl select the Polish text and purchase page;
            // any other culture gets English.
            if (CultureInfo.CurrentCulture.Name == "pl-PL" || CultureInfo.CurrentCulture.Name == "pl")
            {
                isPolish = true;
            }
            //wyswietlamy to samo przy check, ale gdy sprawdzic nie mozna
            if (status.Equals("NEW")) //nowy rejestrujemy
            {
                // New user: Yes opens the purchase page and returns -1. No registers a trial with
                // proc=add. Any other result clears the state and returns -1.
                string message = "Dziekujemy za zainteresowanie naszym produktem.\nZachęcamy do zakupu pełnej wersji lub przetestowania produktu.\nZapraszamy też do wypróbowania naszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz zakupić pełną wersję? (wybór opcji \"Nie\" pozwoli na skorzystanie z wersji testowej)";
                string buyurl = affliate_url;

                if (!isPolish)
                {
                    //WERSJA ANGIELSKA
                    message = "Thank you for your interest in our product.\nWe encourage you to purchase the full version, or test the product.\nWe also invite you to try our other products that you will find on vendor.example.\n\nDo you wish to purchase full version? (choosing \"No\" will allow you to use trial version)";
                    buyurl = affliate_url_en;
                }



                var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);
                if (rD == DialogResult.Yes)
                {
                    Process.Start(buyurl);
                    return -1;
                }
                else if (rD == DialogResult.No) //
                {
                    // Same fields as the check request with proc=add. Only an ok reply sets
                    // isAccept. userExist or no reply skips the update and news steps, and the
                    // method still returns 0.
                    transferByte = "acc=" + acc + "&brocker=" + brocker + "&codename=" + codename + "&hardwareID=" + hardwareID + "&type=" + type + "&proc=add";
                    response = sendToWeb(transferByte);
                    if (response != null && response.Count > 0)
                    {
                        if (response[0].Equals("userExist")) { }
                        else if (response[0].Equals("ok")) { isAccept = true; }
                        else { }
                    }
                    else
                    {
                    }
                }
                else
                {
                    license.SetFlag(false);
                    license.SetState(-1);
                    isLicenseAccepted = false;
                    return -1;
                }
            }
            else if (status.Equals("CHECK")) //sprawdzamy licencje
            {
                // Not licensed: a non-negative daysLeft means a running trial, a negative one an
                // expired licence.
                if (!isLic) //nie zakupiona, niech zakupi
                {
                    // In the trial, Yes opens the purchase page and returns -1; either other
                    // result accepts the user.
                    if (daysLeft >=0)
                    {
                        string message = "Twoja wersja próbna kończy się za " + daysLeft + " dni.\nZapraszamy też do wypróbowania naszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz teraz zakupić nową licencję?";
                        string buyurl = affliate_url;

                        if (!isPolish)
                        {
                            message = "Your trial version expires in " + daysLeft + " days.\nWe also invite you to try our other products that you will find on vendor.example\n\nDo you wish to purchase new licence now?";
                            buyurl = affliate_url_en;
                        }
                        //zakup vs przetestuj
                        var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);
                        if (rD == DialogResult.Yes) //zakup
                        {
                            Process.Start(buyurl);
                            return -1;
                        }
                        else if (rD == DialogResult.No) //test
                        {
                            //tutaj decyzja co do demo
                            isAccept = true;
                        }
                        else
                        {
                            isAccept = true;
                            //zostaw :)
                        }
                    }
                    else
                    {
                        // Expired: the licence state is reset whatever the user answers, and every
                        // answer returns -1 with the flag cleared; Yes also opens the purchase
                        // page.
                        string message = "Twoja licencja wygasła.\nAby dalej używać programu zapraszamy do zakupu.\nWiecej informacji oraz inne nasze produkty znajdziesz na vendor.example\n\nCzy chcesz teraz zakupić nową licencję?";
                        string buyurl = affliate_url;

                        if (!isPolish)
                        {
                            message = "Your license has expired.\nTo continue using the program we invite you to buy it.\nMore information and our other products you can find on vendor.example\n\nDo you wish to purchase new licence now?";
                            buyurl = affliate_url_en;

                        }

                        var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);

                        license.SetFlag(false);
                        license.SetState(-1);//koniec wersji
                        if (rD == DialogResult.Yes) //zakup
                        {
                            Process.Start(buyurl);
                            isLicenseAccepted = false;
                            return -1;
                        }
                        else if (rD == DialogResult.No) //test
                        {
                            isLicenseAccepted = false;
                            return -1;
                        }
                        else
                        {
                            isLicenseAccepted = false;
                            return -1;
                        }
                    } //licencja wygasla
                }
                else //wykupiona, ale nieprzedluzona
                {
                    // Licensed but not marked as bought: the day count again splits between a
                    // waiting-for-payment prompt and an expired licence.
                    if (!isBuy) //nie przedluzona, niech zakupi
                    {
                        if (daysLeft >=0)
                        {
                            string message = "Kupiłeś licencję. Teraz czekamy na zaksięgowanie wpłaty.\nTwoja aktualna licencja kończy się za " + daysLeft + " dni.\nZapraszamy też do wypróbowania naszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz teraz dokonać wpłaty?";
                            string buyurl = affliate_url;

                            if (!isPolish)
                            {
                                message = "You bought a license. Now we are waiting for booking of payment.\nYour current license expires in " + daysLeft + " days.\nWe also invite you to try our other products that you will find on vendor.example\n\nDo you wish to proceed with payment now?";
                                buyurl = affliate_url_en;

                            }

                            var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);

                            // Yes opens the payment page and stops; No or any other result accepts
                            // the user.
                            if (rD == DialogResult.Yes) //przedluz
                            {
                                Process.Start(buyurl);
                                return -1;
                            }
                            else if (rD == DialogResult.No) //test
                            {
                                //zwyczajnie zostaw
                                isAccept = true;
                            }
                            else
                            {
                                //zostaw
                                isAccept = true;
                            }
                        }
                        else
                        {
                            string message = "Twoja licencja wygasła.\nAby dalej używać programu zapraszamy do zakupu.\nWiecej informacji oraz inne nasze produkty znajdziesz na vendor.example\n\nCzy chcesz teraz zakupić nową licencję?";
                            string buyurl = affliate_url;

                            if (!isPolish)
                            {
                                message = "Your license has expired.\nTo continue using the program we invite you to buy it.\nMore information and our other products you can find on vendor.example\n\nDo you wish to purchase new licence now?";
                                buyurl = affliate_url_en;

                            }

                            var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);

                            // Reset after the dialog closes, so the expiry answer never changes
                            // the outcome of -1.
                            license.SetFlag(false);
                            license.SetState(-1);

                            if (rD == DialogResult.Yes) //zakup
                            {
                                Process.Start(buyurl);
                                isLicenseAccepted = false;
                                return -1;
                            }
                            else if (rD == DialogResult.No) //test
                            {
                                isLicenseAccepted = false;
                                return -1;
                            }
                            else
                            {
                                isLicenseAccepted = false;
                                return -1;
                            }
                        }
                    
                    }
                    else  //przedluzona
                    {
                        // Licensed and bought; a negative day count is still treated as expired.
                        if (daysLeft >=0)
                        {
                            bool avoidMessageBox = false;
                            string message = "";
                            // Default offer page in Polish, replaced by the English one for other
                            // cultures.
                            string buyurl = "http://vendor.example/produkt/";

                            if (isVisitStore)
                            {
                                // A count of 7000 or more is shown as a licence with no end date;
                                // for example, daysLeft 9999 selects that text, while 30 shows "30
                                // days".
                                if (daysLeft < 7000)
                                {
                                    message = "Dziekujemy za zakup licencji.\nTwoja aktualna licencja kończy się za " + daysLeft + " dni.\nZapraszamy też do wypróbowania naszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz teraz zapoznać się z naszą ofertą?";
                                }
                                else
                                {
                                    message = "Dziekujemy za zakup licencji.\nPosiadasz licencję bezterminową.\nZapraszamy też do wypróbowania naszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz teraz zapoznać się z naszą ofertą?";
                                }
                                if (!isPolish)
                                {
                                    if (daysLeft < 7000)
                                    {
                                        message = "Thank you for purchasing a license.\nYour current license expires in " + daysLeft + " days.\nWe also invite you to try our other products that you will find on vendor.example\n\nDo you wish to browse through our offer now?";
                                    }
                                    else
                                    {
                                        message = "Thank you for purchasing a license.\nYou have a perpetual license.\nWe also invite you to try our other products that you will find on vendor.example\n\nDo you wish to browse through our offer now?";
                                    }
                                    buyurl = "http://vendor.example/en/product/";

                                }
                            }
                            else
                            {
                                // Without the store flag, a dialog appears only in the last week
                                // (daysLeft 0 to 7); 8 or more accepts silently.
                                if (daysLeft < 8)
                                {
                                    message = "Twoja aktualna licencja kończy się za " + daysLeft + " dni.\nZapraszamy do wykupienia nowej licencnji lub do wypróbowania \nnaszych innych produktów, które znajdziesz na vendor.example\n\nCzy chcesz teraz zapoznać się z naszą ofertą?";

                                    if (!isPolish)
                                    {
                                        message = "Your current license expires in " + daysLeft + " days.\nWe invite you to buy new licence or to try our other \nproducts that you will find on vendor.example\n\nDo you wish to browse through our offer now?";
                                        buyurl = "http://vendor.example/en/product/";

                                    }
                                }
                                else
                                {
                                    // Skips the dialog below, whose message would otherwise be
                                    // empty.
                                    avoidMessageBox = true;
                                    isAccept = true;
                                    
                                }
                            }

                            if (!avoidMessageBox)
                            {
                                // Yes opens the offer page and returns -1 even though the licence
                                // is valid; any other result accepts the user.
                                var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);

                                if (rD == DialogResult.Yes) //przedluz
                                {
                                    Process.Start(buyurl);
                                    return -1;

                                }
                                else if (rD == DialogResult.No) //test
                                {
                                    //zwyczajnie zostaw
                                    isAccept = true;

                                }
                                else
                                {
                                    isAccept = true;
                                }
                            }
                        }
                        else
                        {
                            string message = "Twoja licencja wygasła.\nAby dalej używać programu zapraszamy do zakupu nowej licencji.\nWiecej informacji oraz inne nasze produkty znajdziesz na vendor.example\n\nCzy chcesz teraz zakupić nową licencję?";
                            string buyurl = affliate_url;

                            if (!isPolish)
                            {
                                message = "Your license has expired.\nTo continue using the program we invite you to buy new licence.\nMore information and our other products you can find on vendor.example\n\nDo you wish to purchase new licence now?";
                                buyurl = affliate_url_en;

                            }

                            var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);

                            // Reset whatever the answer is; all three answers return -1 with the
                            // flag cleared.
                            license.SetFlag(false);
                            license.SetState(-1);

                            if (rD == DialogResult.Yes) //zakup
                            {
                                Process.Start(buyurl);
                                isLicenseAccepted = false;
                                return -1;
                            }
                            else if (rD == DialogResult.No) //test
                            {
                                isLicenseAccepted = false;
                                return -1;
                            }
                            else
                            {
                                isLicenseAccepted = false;
                                return -1;
                            }
                        }
                    } //przedluzona
                } //wykupiona
            }

            //zarejestrowanie - dokonujemy update
            if (isAccept)
            {
                // Only accepted users reach the update and news requests. The update request
                // carries only the codename and the version string passed in by the host.
                transferByte = "proc=update&codename=" + codename + "&version=" + version;
                response = sendToWeb(transferByte);
                if (response != null && response.Count > 0)
                {
                    // ok alone means no update. ok with at least three lines carries a version
                    // label in [1] and a link in [2]. A label of off marks the product as switched
                    // off.
                    if (response[0].Equals("ok") && response.Count == 1)
                    {
                        //brak updatu
                    }
                    else if (response[0].Equals("ok") && response.Count >= 3)
                    {
                        string message = "Dostępna jest nowa wersja produktu (" + response[1] + ").\n\nCzy chcesz ją pobrać?";
                        string buyurl = response[2];
                        if (!isPolish)
                        {
                            message = "New version is available (" + response[1] + ").\n\nDo you wish to download it?";
                        }
                        // An off reply replaces the update text with a shutdown notice in the
                        // chosen language.
                        if (response[1].Equals("off"))
                        {
                            message = "Produkt nie działa. W razie pytań skontaktuj się z producentem.\n\nCzy chcesz skontaktować się z producentem?";
                            if (!isPolish)
                            {
                                message = "The product does not work. If you have questions please contact with us.\n\nDo you wish to contact the producer?";
                            }
                        }
                        //nowa
                        //wersja
                        if (!version.Equals("donotUpdate") || response[1].Equals("off"))
                        {
                            // Reached unless the host passed version donotUpdate and the reply is
                            // not off. Yes opens the link and returns -1. For an off reply any
                            // other answer clears the state and returns -1, while for an ordinary
                            // update it continues.
                            var rD = MessageBox.Show(message, message_window_title, MessageBoxButtons.YesNo);
                            if (rD == DialogResult.Yes) //pobierz
                            {
                                // The link comes from the server reply, and OpenLink filters its
                                // scheme before launching it.
                                OpenLink(buyurl);
                                return -1;
                            }
                            else if (rD == DialogResult.No) //do widzenia
                            {
                                if (response[1].Equals("off"))
                                {
                                    license.SetFlag(false);
                                    license.SetState(-1);
                                    isLicenseAccepted = false;
                                    return -1;
                                }
                            }
                            else
                            {
                                if (response[1].Equals("off"))
                                {
                                    license.SetFlag(false);
                                    license.SetState(-1);
                                    isLicenseAccepted = false;
                                    return -1;
                                }
                            }
                        }
                    }
                    else if (response[0].Equals("codenameError")) { }
                    else { }//komunikat bledu
                }

                // Sent after the update step whatever its outcome. A reply of ok alone means there
                // is no news to show.
                transferByte = "proc=news&acc=" + acc + "&brocker=" + brocker + "&codename=" + codename + "&hardwareID=" + hardwareID;
                response = sendToWeb(transferByte);
                if (response != null && response.Count > 0)
                {
                    if (response[0].Equals("ok") && response.Count == 1)
                    {
                        //brak ustawiony
                    }
                    else if (response[0].Equals("news") && response.Count >= 7)
                    {
                        // A news reply needs seven lines: [1] to [3] are the Polish heading, body
                        // words and link, and [4] to [6] the English ones.
                        string message = response[1] + "\n\n";
                        string[] popr = response[2].Split(' ');
                        string buyurl = response[3];

                        if (!isPolish)
                        {
                            message = response[4] + "\n\n";
                            popr = response[5].Split(' ');
                            buyurl = response[6];
                        }

                        // Rewraps the body with a newline after every sixth word; for example, 14
                        // words become lines of 6, 6 and 2.
                        int j = 0;
                        foreach (string i in popr)
                        {
                            message += i + " ";
                            ++j;
                            if (j == 6)
                            { message += "\n"; j = 0; }
                        }
                        if (!isPolish)
                        {
                            message += "\n\nDo you wish to read more?";
                        }
                        else
                        {
                            message += "\n\n Czy chcesz dowiedzieć się więcej?";
                        }


                        var rD = MessageBox.Show(message, message_window_title, System.Windows.Forms.MessageBoxButtons.YesNo);
                        if (rD == DialogResult.Yes) //pobierz
                        {
                            // Opening the news link does not change the return value.
                            OpenLink(buyurl);
                        }
                        else if (rD == DialogResult.No)
                        {

                        }
                    }
                    else if (response[0].Equals("userError")) { }
                    else { }
                }
            }



            // Reached when no branch above returned -1, which includes a trial registration whose
            // reply was not ok.
            return 0;
        }

        /// <summary>
        /// Launches the default handler only for absolute http, https or mailto URIs; anything else
        /// is dropped without a message.
        /// </summary>
        private static void OpenLink(string url)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeMailto))
            {
                Process.Start(uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Reads SerialNumber from the WMI class Win32_PhysicalMedia and returns the first
        /// instance's value that converts to a string. It returns empty when the WMI query throws
        /// or no instance has a value.
        /// </summary>
        static string getIdentifier()
        {
            string result = "";

            var ManagementClass = "Win32_PhysicalMedia";
            var WmiProperty = "SerialNumber";
            try
            {
                ManagementClass mc = new ManagementClass(ManagementClass);
                ManagementObjectCollection moc = mc.GetInstances();

                foreach (ManagementObject mo in moc)
                {
                    if (result == "")
                    {
                        try
                        {
                            // A null property makes ToString throw; the inner catch skips that
                            // instance, and break stops at the first value read.
                            result = mo[WmiProperty].ToString();
                            break;
                        }
                        catch { }
                    }
                }
            }
            catch (Exception ex)
            {

            }
            return result;
        }
    }
}
