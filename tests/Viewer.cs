using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using AxMSTSCLib;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrotro.RDPViewer.Tests
{
    /// <summary>
    /// A viewer built as Program builds it, with its own connection title and a clean registry key.
    /// </summary>
    internal sealed class Viewer : IDisposable
    {
        public const int WM_SIZE = 0x0005, SIZE_RESTORED = 0, SIZE_MINIMIZED = 1, SIZE_MAXIMIZED = 2;
        public const string ConnectionsKey = @"Software\Obrotro\XenDesktop\RDPViewer\";
        public readonly RDPViewer Form;
        public readonly AxMsRdpClient7 Control;
        private static readonly BlockingCollection<Action> uiWork = new BlockingCollection<Action>();

        static Viewer()
        {
            var uiThread = new Thread(() => { foreach (var work in uiWork.GetConsumingEnumerable()) work(); }) { IsBackground = true };
            uiThread.SetApartmentState(ApartmentState.STA);
            uiThread.Start();
        }

        /// <summary>
        /// Runs a test on the one thread that holds every form, as a program's UI thread does.
        /// </summary>
        public static void OnUiThread(Action test)
        {
            Exception failure = null;
            using (var done = new ManualResetEventSlim())
            {
                uiWork.Add(() => { try { test(); } catch (Exception e) { failure = e; } done.Set(); });
                done.Wait();
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        public Viewer(params string[] args)
        {
            Form = new RDPViewer(Program.ParseArguments(args));
            Control = (AxMsRdpClient7)Form.Controls[0].Controls[0];
        }

        public static string File(string title, string lines = "", string address = "127.0.0.1:3389")
        {
            Registry.CurrentUser.DeleteSubKeyTree(ConnectionsKey + title, false);
            return "[ApplicationServers]\nDesk=\n\n[Desk]\nTitle=" + title + "\nAddress=" + address + "\nDomain=LAB\n" + lines;
        }

        /// <summary>
        /// A viewer on inline file text, with the connection's settings first cleared, then set by stored.
        /// </summary>
        public static Viewer Inline(string title, string lines = "", string address = "127.0.0.1:3389", Action<ViewerSettings> stored = null)
        {
            string text = File(title, lines, address);
            if (stored != null) Settings(title, s => { stored(s); return 0; });
            return new Viewer("IcaFileContent=" + text);
        }

        /// <summary>
        /// Reads or writes the connection's settings through an instance of their own, closed at
        /// once: under Mono, closing a registry key kills every other open handle of that key.
        /// </summary>
        public static T Settings<T>(string title, Func<ViewerSettings, T> use)
        {
            var settings = new ViewerSettings(title);
            try
            {
                return use(settings);
            }
            finally
            {
                settings.Commit();
            }
        }

        /// <summary>Shows the form and waits until Shown has set the title.</summary>
        public Viewer Show()
        {
            Form.Show();
            Assert.True(Pump(() => Form.Text.EndsWith(" - Desktop Viewer (RDP)")));
            return this;
        }

        public void Send(int msg, int wParam, long lParam = 0)
        {
            var message = Message.Create(Form.Handle, msg, (IntPtr)wParam, (IntPtr)lParam);
            var args = new object[] { message };
            typeof(RDPViewer).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, args);
        }

        /// <summary>Handles messages until the condition holds, for five seconds at most.</summary>
        public static bool Pump(Func<bool> condition)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 5000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return condition();
        }

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
        }
    }

    /// <summary>
    /// A server on 127.0.0.1:3389 that the stand-in control connects to.
    /// </summary>
    internal sealed class Listener : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 3389);
        public TcpClient Accepted;

        public Listener()
        {
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
        }

        /// <summary>Shows the viewer and waits until it is connected here.</summary>
        public Viewer Connect(Viewer viewer)
        {
            viewer.Show();
            Assert.True(Viewer.Pump(() => listener.Pending()));
            Accepted = listener.AcceptTcpClient();
            Assert.True(Viewer.Pump(() => viewer.Control.Connected == 1));
            return viewer;
        }

        public void Dispose()
        {
            if (Accepted != null) Accepted.Close();
            listener.Stop();
        }
    }
}
