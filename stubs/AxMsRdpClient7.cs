// Stand-in for the RDP ActiveX control (AxMSTSCLib.AxMsRdpClient7), which this machine lacks: no
// COM, and Mono's AxHost can't create a handle. It draws nothing and speaks no RDP: Connect() prints
// what the viewer set and opens a plain TCP connection to the server's port 3389.
using System;
using System.ComponentModel;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using MSTSCLib;

namespace AxMSTSCLib
{
    public delegate void IMsTscAxEvents_OnConfirmCloseEventHandler(object sender, IMsTscAxEvents_OnConfirmCloseEvent e);
    public delegate void IMsTscAxEvents_OnDisconnectedEventHandler(object sender, IMsTscAxEvents_OnDisconnectedEvent e);

    public class IMsTscAxEvents_OnConfirmCloseEvent
    {
        public bool pfAllowClose;
    }

    public class IMsTscAxEvents_OnDisconnectedEvent
    {
    }

    public class AxMsRdpClient7 : Control, ISupportInitialize, IMsRdpClientNonScriptable5
    {
        private const int DefaultPort = 3389;
        private readonly MsRdpClientAdvancedSettings advancedSettings = new MsRdpClientAdvancedSettings();
        private string clearTextPassword;
        private bool fullScreen;
        private TcpClient session;

        public AxHost.State OcxState { get; set; }
        public string Server { get; set; }
        public string Domain { get; set; }
        public string UserName { get; set; }
        public int DesktopWidth { get; set; }
        public int DesktopHeight { get; set; }
        public int ColorDepth { get; set; }
        /// <summary>
        /// Only 0 and 1 occur in this stub; the real control also reports 2 while a connection is
        /// being made.
        /// </summary>
        public short Connected { get; private set; }

        public MsRdpClientAdvancedSettings AdvancedSettings { get { return advancedSettings; } }
        public MsRdpClientAdvancedSettings AdvancedSettings5 { get { return advancedSettings; } }
        public MsRdpClientAdvancedSettings AdvancedSettings8 { get { return advancedSettings; } }

        public string ClearTextPassword { set { clearTextPassword = value; } }
        public string ConnectionBarText { get; set; }
        public bool RedirectDynamicDrives { get; set; }
        public bool RedirectDynamicDevices { get; set; }
        public bool UseMultimon { get; set; }
        public IMsRdpDeviceCollection DeviceCollection { get; } = new MsRdpDeviceCollection();

        public event EventHandler OnConnected;
        public event IMsTscAxEvents_OnDisconnectedEventHandler OnDisconnected;
        public event EventHandler OnRequestGoFullScreen;
        public event EventHandler OnRequestLeaveFullScreen;
#pragma warning disable 67 // Raised by the real control's connection bar, which the stand-in does not draw.
        public event EventHandler OnRequestContainerMinimize;
        public event IMsTscAxEvents_OnConfirmCloseEventHandler OnConfirmClose;
#pragma warning restore 67

        /// <summary>
        /// A new value asks the container to enter or leave full screen when it handles full screen.
        /// </summary>
        public bool FullScreen
        {
            get { return fullScreen; }
            set
            {
                if (fullScreen == value) return;
                fullScreen = value;
                if (advancedSettings.ContainerHandledFullScreen != 1) return;
                var request = value ? OnRequestGoFullScreen : OnRequestLeaveFullScreen;
                if (request != null) request(this, EventArgs.Empty);
            }
        }

        public void BeginInit() { }
        public void EndInit() { }

        /// <summary>
        /// Returns the stub itself, whereas AxHost.GetOcx returns the underlying ActiveX object.
        /// </summary>
        public object GetOcx()
        {
            return this;
        }

        /// <summary>
        /// Only prints its arguments, in hex and decimal; the real control passes the device change
        /// on to its device redirection.
        /// </summary>
        public void NotifyRedirectDeviceChange(ulong wParam, long lParam)
        {
            Console.WriteLine("NotifyRedirectDeviceChange 0x{0:X16} {1}", wParam, lParam);
        }

        public void Connect()
        {
            var settings = advancedSettings.GetType().GetProperties().Select(p => p.Name + "=" + p.GetValue(advancedSettings, null));
            var redirected = DeviceCollection.DeviceByIndex.Where(d => d.RedirectionState).Select(d => d.DeviceDescription);
            Console.WriteLine("Connect Server={0} Domain={1} UserName={2} Desktop={3}x{4}x{5} Password={6} {7} ConnectionBarText={8} UseMultimon={9} RedirectDynamicDrives={10} RedirectDynamicDevices={11} Devices=[{12}]",
                Server, Domain, UserName, DesktopWidth, DesktopHeight, ColorDepth, !string.IsNullOrEmpty(clearTextPassword) ? "given" : "none",
                string.Join(" ", settings), ConnectionBarText, UseMultimon, RedirectDynamicDrives, RedirectDynamicDevices, string.Join(", ", redirected));
            var client = new TcpClient();
            session = client;
            string server = Server;
            ThreadPool.QueueUserWorkItem(delegate { Run(client, server); });
        }

        public void Disconnect()
        {
            var client = session;
            session = null;
            if (client != null) client.Close();
            Connected = 0;
            RaiseOnUiThread(delegate { if (OnDisconnected != null) OnDisconnected(this, new IMsTscAxEvents_OnDisconnectedEvent()); });
        }

        /// <summary>
        /// Connects, then reads until the server closes the connection or Disconnect closes it.
        /// </summary>
        private void Run(TcpClient client, string server)
        {
            try
            {
                client.Connect(server, DefaultPort);
                RaiseOnUiThread(delegate
                {
                    if (session != client) return;
                    Connected = 1;
                    if (OnConnected != null) OnConnected(this, EventArgs.Empty);
                });
                var buffer = new byte[4096];
                while (client.GetStream().Read(buffer, 0, buffer.Length) > 0) { }
            }
            catch (Exception e)
            {
                if (session == client) Console.WriteLine("Connection to {0}:{1} failed: {2}", server, DefaultPort, e.Message);
            }
            client.Close();
            RaiseOnUiThread(delegate
            {
                if (session != client) return;
                session = null;
                Connected = 0;
                if (OnDisconnected != null) OnDisconnected(this, new IMsTscAxEvents_OnDisconnectedEvent());
            });
        }

        private void RaiseOnUiThread(MethodInvoker raise)
        {
            try
            {
                BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) raise(); });
            }
            catch (InvalidOperationException)
            {
                // The control's handle is gone: it was disposed, so nothing is raised.
            }
        }

        /// <summary>
        /// Ctrl+Alt+Break toggles full screen, as the real control's key does. Mono reports Break
        /// as Keys.Pause.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == (Keys.Control | Keys.Alt | Keys.Cancel) || keyData == (Keys.Control | Keys.Alt | Keys.Pause))
            {
                FullScreen = !FullScreen;
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }
    }
}
