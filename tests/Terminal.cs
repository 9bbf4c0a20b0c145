using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// the exports share the DLLs' static state
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MT4.Tests
{
    // The EAs' calls, made through the terminal stand-in, and the user who closes the MessageBoxes
    static class Terminal
    {
        static readonly List<string> stops = new List<string>();
        static readonly List<string> boxes = new List<string>();

        [DllImport("libX11")]
        static extern IntPtr XOpenDisplay(IntPtr display);

        static Terminal()
        {
            // Xvfb resets when its last client leaves and drops the clients that come meanwhile; Mono's GDI+ opens
            // and closes the display just before WinForms opens it, so one client stays connected for the whole run
            XOpenDisplay(IntPtr.Zero);
            Thread closer = new Thread(CloseBoxes);
            closer.IsBackground = true;
            closer.Start();
        }

        // a MessageBox blocks its thread until it is closed: close each one and keep its text
        static void CloseBoxes()
        {
            List<Form> closed = new List<Form>();
            while (true)
            {
                Thread.Sleep(50);
                try
                {
                    foreach (Form box in Application.OpenForms.Cast<Form>().Except(closed).ToArray())
                    {
                        closed.Add(box);
                        // Mono's MessageBox draws its text, which it keeps in this field
                        string text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                        lock (boxes)
                        {
                            boxes.Add(text);
                        }
                        box.Invoke((Action)box.Close);
                    }
                }
                catch (Exception)
                {
                    // the box closed itself or the forms changed meanwhile: look again
                }
            }
        }

        // the texts of the MessageBoxes shown since the last call
        public static string[] TakeBoxes()
        {
            lock (boxes)
            {
                string[] taken = boxes.ToArray();
                boxes.Clear();
                return taken;
            }
        }

        // "<dll> <function> [arguments]" as the terminal reads it; gives what follows the arrow
        public static string Call(string line)
        {
            string[] words = line.Split(' ');
            if (words[1] == "StartServer")
            {
                stops.Insert(0, "Codec Deinitialize " + words[2]);
            }
            else if (words[1] == "initialize")
            {
                stops.Insert(0, "MT4Slave deinitialize " + words[4] + " " + words[3]);
            }
            return MT4Terminal.Program.Call(line).Split(new[] { " -> " }, 2, StringSplitOptions.None)[1];
        }

        // as the EAs end, once a test has ended or failed: every slave, then every master that it started
        public static void StopAll()
        {
            foreach (string stop in stops.ToArray())
            {
                MT4Terminal.Program.Call(stop);
            }
            stops.Clear();
            // stopClient's "bye" can race the listen thread closing the same writer and show "problem in stopClient"
            TakeBoxes();
        }

        // a new ApplicationData folder for the licence date file, and the master EA's CheckLicense
        public static string AcceptLicense()
        {
            string configHome = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", configHome);
            Assert.Equal("0", Call("Codec CheckLicense 1001 broker demo 1.0"));
            return configHome;
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime deadline = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(50);
            }
        }

        // reads and deletes the queue ("Messages" or "Signal") of a master port or slave key until it has given the expected line
        public static List<string> ReadUntil(string dll, string queue, string key, string expected)
        {
            string[] verbs = dll == "Codec" ? new[] { "Is", "Get", "Delete" } : new[] { "is", "get", "delete" };
            List<string> lines = new List<string>();
            WaitFor(() =>
            {
                if (Call(dll + " " + verbs[0] + queue + " " + key) == "True")
                {
                    lines.Add(Call(dll + " " + verbs[1] + queue + " " + key));
                    Call(dll + " " + verbs[2] + queue + " " + key);
                }
                return lines.Contains(expected);
            });
            return lines;
        }
    }
}
