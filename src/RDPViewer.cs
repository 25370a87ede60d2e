/*
 * Hosts a Remote Desktop ActiveX control in a form and configures it from key/value connection
 * data and a layered registry store. The constructor parses the connection file and opens
 * ViewerSettings under the connection title. Load restores saved window bounds, Shown copies file
 * values onto the control and calls Connect, and Connected then maximises or restores according to
 * the saved state. WndProc watches WM_SIZE and WM_EXITSIZEMOVE to keep InternalWindowState, the
 * control's FullScreen flag and StoredWindowBounds in step, and forwards device-change messages to
 * the control. On close, the state and windowed bounds are written back and the registry keys are
 * released.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Windows.Forms;
using Obrotro.DesktopViewer.Utilities;
using System.Diagnostics;
using Microsoft.Win32;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Obrotro.RDPViewer
{
    public partial class RDPViewer : Form
    {
        /// <summary>
        /// Parsed connection file. Every value in this class is read from its default section by
        /// passing a null section name.
        /// </summary>
        private IniFile IcaFile;
        /// <summary>
        /// Shown in the caption and the connection bar, and also used as the name of the
        /// per-connection registry subkey.
        /// </summary>
        private string ConnectionTitle;
        private ViewerSettings rdpViewerSettings;
        /// <summary>
        /// Live window state, kept by WndProc and maximizeOverAllMonitors. It starts as Windowed
        /// whatever was saved; only Connected reads the saved value. The live value is written to
        /// settings on close.
        /// </summary>
        private InternalWindowStates InternalWindowState = InternalWindowStates.Windowed;
        /// <summary>
        /// Set while a WM_SIZE is being handled. Size messages caused by the handler's own
        /// FullScreen and Bounds changes then fall through to base.WndProc instead of re-entering
        /// the state machine. WM_EXITSIZEMOVE handling is skipped during that time as well.
        /// </summary>
        private bool BlockWndProcRecursion;

        private Rectangle _storedWindowBounds;
        /// <summary>
        /// Last known windowed bounds, used to come back from full screen. The setter writes to the
        /// registry only when the value changes, so assigning the same rectangle again costs no
        /// write.
        /// </summary>
        private Rectangle StoredWindowBounds
        {
            get { return _storedWindowBounds; }
            set
            {
                if (_storedWindowBounds != value)
                {
                    _storedWindowBounds = value;
                    if (rdpViewerSettings != null) rdpViewerSettings.WindowBounds = value;
                }
            }
        }        

        /// <summary>
        /// Expects either an IcaFileContent entry holding the file text or an IcaFilePath entry.
        /// Content wins when both are present; with neither, the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public RDPViewer(Dictionary<string, string> dict)
        {
            InitializeComponent();

            if (dict.ContainsKey("IcaFileContent"))
            {
                this.IcaFile = new IniFile(dict["IcaFileContent"]);
            }
            else
            {
                this.IcaFile = IniFile.LoadICAFile(dict["IcaFilePath"]);
            }

            // A missing or empty title falls back to the server section name. The resulting title names the
            // per-connection registry key, so files with the same title share stored window state.
            var cTitle = this.IcaFile.GetValue(null /*use default section*/, "Title");
            if (string.IsNullOrEmpty(cTitle)) cTitle = this.IcaFile.ServerSection;
            ConnectionTitle = cTitle;

            // Creating the settings opens the registry keys for this title and reads the
            // single-monitor flag once, so later changes to that registry value are not seen by
            // this form.
            rdpViewerSettings = new ViewerSettings(ConnectionTitle);
        }

        /// <summary>
        /// Reuses the saved windowed bounds only if they overlap at least one current screen, so a
        /// window saved on a monitor that is no longer attached does not open off-screen. Otherwise
        /// the form takes 80% of the primary working area: a 1920x1040 working area gives 1536x832.
        /// </summary>
        private void RDPViewer_Load(object sender, EventArgs e)
        {
            var storedWindowBounds = rdpViewerSettings.WindowBounds;
            var somethingConnected = false;
            if (storedWindowBounds != null)
            {
                foreach (var screen in Screen.AllScreens)
                {
                    somethingConnected = somethingConnected || storedWindowBounds.Value.IntersectsWith(screen.Bounds);
                }
            }
            if (somethingConnected)
            {
                this.Bounds = storedWindowBounds.Value;
                // Seeds the field that later restores use. Because the field starts out empty,
                // this also copies the rectangle into the per-user connection key, even if it was
                // read from a machine or global level.
                StoredWindowBounds = storedWindowBounds.Value;
            }
            else
            {
                Rectangle rect = Screen.PrimaryScreen.WorkingArea;
                Size size = rect.Size;
                size.Width = (int)(size.Width * 0.8);
                size.Height = (int)(size.Height * 0.8);
                this.Size = size;
                StoredWindowBounds = this.Bounds;   // Can't use the rect because some of what we are storing is not client area.
            }
        }

        /// <summary>
        /// Copies connection values onto the control and calls Connect last, so every property is
        /// set before the session starts. Properties reached by casting GetOcx to a non-scriptable
        /// interface are wrapped in empty catches. A failed cast or set therefore skips only that
        /// one setting and does not stop the connection.
        /// </summary>
        private void RDPViewer_Shown(object sender, EventArgs e)
        {
            String titleString = ConnectionTitle + " - Desktop Viewer (RDP)";
            this.Text = titleString;
            this.axMsRdpClient71.Name = titleString;

            try
            {
                ((MSTSCLib.IMsRdpClientNonScriptable3)this.axMsRdpClient71.GetOcx()).ConnectionBarText = titleString;
            }

            catch {}

            this.axMsRdpClient71.UserName = " ";
            this.axMsRdpClient71.Domain = IcaFile.GetValue(null, "Domain");
            
            try
            {
                ((MSTSCLib.IMsTscNonScriptable)this.axMsRdpClient71.GetOcx()).ClearTextPassword = IcaFile.GetValue(null, "ClearPassword");
            }
            catch(Exception)
            {
            }

            this.axMsRdpClient71.AdvancedSettings5.AuthenticationLevel = 2;

            // Multiple monitors are requested unless the single-monitor setting is on.
            // maximizeOverAllMonitors reads the same flag to cover either one screen or the union
            // of all screens.
            if (!rdpViewerSettings.SingleMonitor)
            {
                try
                {
                    ((MSTSCLib.IMsRdpClientNonScriptable5)this.axMsRdpClient71.GetOcx()).UseMultimon = true;
                }
                catch (Exception)
                {
                }
            }

            // Strips a trailing ":port" and keeps only the host. When a closing bracket is
            // present, the last colon counts as a port separator only if it comes after the
            // bracket, so "[fe80::1]:3389" becomes "[fe80::1]". Without brackets it counts only if
            // it is the sole colon, so "host:3389" becomes "host" while "fe80::1" is left whole.
            string address = IcaFile.GetValue(null, "Address");

            //Check for port specification.
            bool hasPortSpecification = false;
            int portColonPosition = address.LastIndexOf(':');
            int endIpvSixBracket = address.LastIndexOf(']');
            if (portColonPosition != -1)
            {
                if (endIpvSixBracket != -1)
                {
                    if (endIpvSixBracket < portColonPosition)
                    {
                        hasPortSpecification = true;
                    }
                }
                else if (address.IndexOf(':') == portColonPosition)
                {
                    hasPortSpecification = true;
                }
            }
            if (hasPortSpecification)
            {
                address = address.Substring(0, address.LastIndexOf(':'));
            }

            // Uses the host name that DNS returns for the address. If the lookup fails, the
            // address is used exactly as written.
            try
            {
                this.axMsRdpClient71.Server = Dns.GetHostEntry(address).HostName;
            }
            catch (Exception)
            {
                this.axMsRdpClient71.Server = address;
            }

            // The remote desktop size is the full bounds of the screen holding most of the form,
            // not the form's client area, so the session fits that monitor once it goes full
            // screen.
            this.axMsRdpClient71.DesktopWidth = Screen.FromRectangle(Bounds).Bounds.Width;
            this.axMsRdpClient71.DesktopHeight = Screen.FromRectangle(Bounds).Bounds.Height;
            this.axMsRdpClient71.AdvancedSettings8.RedirectDirectX = true;
            this.axMsRdpClient71.ColorDepth = 32;

            this.axMsRdpClient71.AdvancedSettings8.NetworkConnectionType = 6;
            this.axMsRdpClient71.AdvancedSettings8.PerformanceFlags = 0x180;

            // Leaves full-screen switching to this form. The control raises OnRequestGoFullScreen
            // and OnRequestLeaveFullScreen, and the handlers below answer by resizing the form
            // themselves.
            this.axMsRdpClient71.AdvancedSettings.ContainerHandledFullScreen = 1;

            /***************RDP specific settings stored in ica files************************/
            var autoReconn = this.IcaFile.GetBoolValueIfPresent(null, "RDP-AutoReconnect");
            // Each optional RDP- entry is applied only when it is present, so a missing key leaves
            // the control's own default in place.
            if (autoReconn != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.EnableAutoReconnect = autoReconn.Value;
            }

            /*Clipboard redirection*/
            var redir_cb = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectClipboard");
            if (redir_cb != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.RedirectClipboard = redir_cb.Value;
            }

            /*Handling drive redirection*/
            var redir_drive = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectDrives");
            if (redir_drive != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.RedirectDrives = redir_drive.Value;
            }

            var redirect_dyn = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectDynamicDrives");
            if (redirect_dyn != null)
            {
                try
                {
                    ((MSTSCLib.IMsRdpClientNonScriptable3)this.axMsRdpClient71.GetOcx()).RedirectDynamicDrives = redirect_dyn.Value;
                }
                catch (Exception)
                {
                }
            }

            /*Handling printer redirection*/
            var redir_printer = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectPrinters");
            if (redir_printer != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.RedirectPrinters = redir_printer.Value;
            }

            /*Handling All Devices redirection*/
            var redir_all_device = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectAllDevices");
            if (redir_all_device != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.RedirectDevices = redir_all_device.Value;
            }

            var redirect_dyn_dev = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectDynamicDevices");
            if (redirect_dyn_dev != null)
            {
                try
                {
                    ((MSTSCLib.IMsRdpClientNonScriptable3)this.axMsRdpClient71.GetOcx()).RedirectDynamicDevices = redirect_dyn_dev.Value;
                }
                catch (Exception)
                {
                }
            }

            // Device Redirection
            int deviceIndex = 0;
            // Reads RDP-RedirectDevice-0, -1 and so on up to the first missing index, so a gap
            // ends the list: entries 0, 1 and 3 redirect only 0 and 1. Each entry is compared with
            // every device the control enumerates.
            while (true)
            {
                string deviceDescriptionOrID = this.IcaFile.GetValue(null, "RDP-RedirectDevice-" + deviceIndex);
                if (deviceDescriptionOrID == null) break;

                // Incremented before the try, so an exception while matching one entry still moves
                // on to the next entry instead of retrying the same one forever.
                deviceIndex++;

                try
                {
                    var deviceCollection = ((MSTSCLib.IMsRdpClientNonScriptable3)this.axMsRdpClient71.GetOcx()).DeviceCollection;
                    for (uint index = 0; index < deviceCollection.DeviceCount; index++)
                    {
                        var device = deviceCollection.DeviceByIndex[index];
                        // The description and instance ID may end in one NUL character. Dropping
                        // it lets them equal the plain text from the file. The comparison is exact
                        // and case-sensitive; only the file value is trimmed.
                        string description = device.DeviceDescription.Substring(0, device.DeviceDescription.Length - (device.DeviceDescription.EndsWith("\0", StringComparison.Ordinal) ? 1 : 0));
                        string instanceId = device.DeviceInstanceId.Substring(0, device.DeviceInstanceId.Length - (device.DeviceInstanceId.EndsWith("\0", StringComparison.Ordinal) ? 1 : 0));
                        var trimmedDeviceDescriptionOrID = deviceDescriptionOrID.Trim();
                        if (description.Equals(trimmedDeviceDescriptionOrID) || instanceId.Equals(trimmedDeviceDescriptionOrID))
                        {
                            // Every matching device is switched on, so a value that matches
                            // several devices redirects all of them. A value that matches nothing
                            // has no effect.
                            device.RedirectionState = true;
                        }
                    }
                }
                catch{}
            }

            // Smart Card Redirection
            var redir_smc = this.IcaFile.GetBoolValueIfPresent(null, "RDP-RedirectSmartCards");
            if (redir_smc != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.RedirectSmartCards = redir_smc.Value;
            }


            /* Video Playback settings*/
            var video_playback = this.IcaFile.GetUIntValueIfPresent(null, "RDP-VideoPlaybackmode");
            // Playback and audio redirection modes are numbers copied unchanged from the file,
            // while audio capture is a boolean switch.
            if (video_playback != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.VideoPlaybackMode = video_playback.Value;
            }

            /* Audio Playback and Recording settings*/
            var audio_playback = this.IcaFile.GetUIntValueIfPresent(null, "RDP-AudioRedirectionMode");
            if (audio_playback != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.AudioRedirectionMode = audio_playback.Value;
            }

            var audio_recorder = this.IcaFile.GetBoolValueIfPresent(null, "RDP-AudioCaptureRedirectionMode");
            if (audio_recorder != null)
            {
                this.axMsRdpClient71.AdvancedSettings8.AudioCaptureRedirectionMode = audio_recorder.Value;
            }

            // Once the session is up the control raises OnConnected, handled by Connected. When
            // the session ends it raises OnDisconnected, which closes the form.
            this.axMsRdpClient71.Connect();
        }

        /// <summary>
        /// Applies the saved window state. Maximized and MinimizedFromMaximized reopen full screen;
        /// the other states restore a window. A missing saved state reads as Maximized. BeginInvoke
        /// defers the synthetic message until this control event handler has returned.
        /// </summary>
        void Connected(object sender, EventArgs e)
        {
            if (rdpViewerSettings.InternalWindowState == InternalWindowStates.Maximized || rdpViewerSettings.InternalWindowState == InternalWindowStates.MinimizedFromMaximized)
            {
                this.BeginInvoke(new MethodInvoker(MaximiseWindow));
            }
            else
            {
                this.BeginInvoke(new MethodInvoker(RestoreWindow));
            }
        }

        /// <summary>
        /// Feeds a synthetic SC_MAXIMIZE straight into this form's WndProc instead of posting it.
        /// Base handling maximises the window, and the resulting WM_SIZE with SIZE_MAXIMIZED
        /// reaches the override, which asks the control to go full screen.
        /// </summary>
        private void MaximiseWindow()
        {
            var message = new Message
            {
                HWnd = this.Handle,
                Msg = 0x0112,   // WM_SYSCOMMAND message
                WParam = (IntPtr)0xF030 // SC_MAXIMIZE command
            };
            this.WndProc(ref message);
        }

        /// <summary>
        /// Same route as MaximiseWindow with SC_RESTORE. From the Windowed state the resulting
        /// SIZE_RESTORED simply passes to base handling.
        /// </summary>
        private void RestoreWindow()
        {
            var message = new Message
            {
                HWnd = this.Handle,
                Msg = 0x0112,   // WM_SYSCOMMAND message
                WParam = (IntPtr)0xF120 // SC_RESTORE command
            };
            this.WndProc(ref message);
        }

        /// <summary>
        /// Closing here runs RDP_Viewer_Closed, so the window state is saved whenever the session
        /// ends.
        /// </summary>
        void Disconnected(object sender, AxMSTSCLib.IMsTscAxEvents_OnDisconnectedEvent e)
        {
            this.Close();
        }

        /// <summary>
        /// Windowed bounds are saved only in the Windowed state, so closing while full screen or
        /// minimised keeps the last windowed rectangle. Commit only closes the keys; the values
        /// were written as each setting was assigned.
        /// </summary>
        private void RDP_Viewer_Closed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            if (InternalWindowState == InternalWindowStates.Windowed)
            {
                rdpViewerSettings.WindowBounds = Bounds;
            }
            rdpViewerSettings.InternalWindowState = InternalWindowState;
            rdpViewerSettings.Commit();

            // Disconnects only while the control reports that it is connected.
            if (this.axMsRdpClient71.Connected.ToString() == "1")
            {
                this.axMsRdpClient71.Disconnect();
            }
        }

        private void RDP_Request_Enter_FullScreen(object sender, EventArgs e)
        {
            maximizeOverAllMonitors();
        }

        /// <summary>
        /// Returns to a sizable, bordered window at StoredWindowBounds. This undoes the border
        /// removal and the spanning bounds set by maximizeOverAllMonitors.
        /// </summary>
        private void RDP_Request_Leave_FullScreen(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Normal;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = StoredWindowBounds;
        }

        /// <summary>
        /// Minimising the form raises WM_SIZE with SIZE_MINIMIZED. WndProc handles that message to
        /// drop full screen and record which state the window was minimised from.
        /// </summary>
        private void RDPViewer_Request_Minimize(object sender, EventArgs e)
        {
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// With force, FullScreen is first set to the opposite value, so the final assignment is
        /// always a change. For example, state true with force sets false and then true, whatever
        /// the control held before.
        /// </summary>
        private void SetFullscreen(bool state, bool force)
        {
            if (force)
            {
                this.axMsRdpClient71.FullScreen = !state;
            }
            axMsRdpClient71.FullScreen = state;
        }

        /// <summary>
        /// Covers the union of all screen bounds, or in single-monitor mode the screen holding most
        /// of the form. For example, a 1920x1080 primary screen at (0,0) and a 1280x1024 screen at
        /// (1920,0) give (0,0,3200,1080).
        /// </summary>
        private void maximizeOverAllMonitors()
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            if (rdpViewerSettings.SingleMonitor)
            {
                bounds = Screen.FromRectangle(this.Bounds).Bounds;
            }
            else
            {
                foreach (var screen in Screen.AllScreens)
                {
                    bounds = Rectangle.Union(bounds, screen.Bounds);
                }
            }
            // Switching to Normal first lets the new Bounds apply to the visible window, and
            // removing the border leaves the whole rectangle to the control.
            this.WindowState = FormWindowState.Normal;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Bounds = bounds;

            // ORs WS_MAXIMIZE and the other listed bits into the existing style and keeps all
            // other bits. SetWindowLong does not move or resize the window, so the spanning bounds
            // set above remain.
            WINDOW_STYLE style = (WINDOW_STYLE)PInvoke.GetWindowLong((HWND)this.Handle, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
            style |= WINDOW_STYLE.WS_MAXIMIZE | WINDOW_STYLE.WS_SYSMENU | WINDOW_STYLE.WS_GROUP | WINDOW_STYLE.WS_TABSTOP;
            PInvoke.SetWindowLong((HWND)this.Handle, WINDOW_LONG_PTR_INDEX.GWL_STYLE, (int)style);
            // Recorded last, so WM_SIZE messages raised by the steps above still see the previous
            // state.
            InternalWindowState = InternalWindowStates.Maximized;
        }

        /// <summary>
        /// Restores the saved windowed bounds after making sure the caption strip lands on a
        /// monitor. The test rectangle is StoredWindowBounds cut to caption height. If no monitor
        /// meets it, the top moves to the nearest screen's top; if it still meets none, the left
        /// edge moves to that screen's left. Stored (100,-500,800,600) above a screen at (0,0)
        /// becomes (100,0,800,600).
        /// </summary>
        private void restoreFromMultiMonitors()
        {
            Rectangle rect = StoredWindowBounds;
            rect.Height = SystemInformation.CaptionHeight;

            MonitorInfo storedInfo = new MonitorInfo(rect);
            if (storedInfo.Monitors.Count == 0) // N.B. MonitorsFromRectangle are a non-zero size intersection, so clamped to size zero won't cut it.
            {
                Screen screen = Screen.FromRectangle(rect);

                Point storedLocation = StoredWindowBounds.Location;
                storedLocation.Y = screen.Bounds.Location.Y;
                rect.Location = storedLocation;
                MonitorInfo rectMonInfo = new MonitorInfo(rect);
                if (rectMonInfo.Monitors.Count == 0)
                {
                    screen = Screen.FromPoint(rect.Location);
                    storedLocation.X = screen.Bounds.Location.X;
                }
                // Assigning the corrected rectangle through the property also saves it, so the
                // next session opens at the visible position.
                StoredWindowBounds = new Rectangle(storedLocation, StoredWindowBounds.Size);
            }
            rect = StoredWindowBounds;

            this.WindowState = FormWindowState.Normal;
            this.FormBorderStyle = FormBorderStyle.Sizable;
            Bounds = rect;
        }

        /// <summary>
        /// Runs a small state machine on WM_SIZE (0x0005), keyed on InternalWindowState and the
        /// size type in WParam. SIZE_MAXIMIZED asks the control for full screen. SIZE_MINIMIZED
        /// drops full screen and records which state the window came from. SIZE_RESTORED leaves or
        /// re-enters full screen depending on that record. Only some branches pass the message on
        /// to base.WndProc; the rest never reach default WinForms handling.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0005 && !this.BlockWndProcRecursion)
            {
                this.BlockWndProcRecursion = true;
                switch ((uint)m.WParam)
                {
                    case 0x0002:    // WM_SIZE - SIZE_MAXIMIZED
                        Trace.WriteLine("WM_SIZE (SIZE_MAXIMISED) IWS = " + InternalWindowState.ToString() + " Bounds = " + Bounds.ToString() + " SWB = " + StoredWindowBounds.ToString());
                        switch (this.InternalWindowState)
                        {
                            case InternalWindowStates.Maximized:
                                break;  // NOP - we want to ignore this, as we  a) are already big, and b) this has been caused by windows moving it

                            case InternalWindowStates.MinimizedFromMaximized:
                            case InternalWindowStates.MinimizedFromWindowed:
                                // Forced, so FullScreen goes false and then true and the control
                                // sees a change whatever value it held.
                                this.SetFullscreen(true, true);
                                break;

                            case InternalWindowStates.Windowed:
                                this.SetFullscreen(true, false);
                                break;
                        }
                        break;

                    case 0x0001:    // WM_SIZE - SIZE_MINIMIZED
                        Trace.WriteLine("WM_SIZE (SIZE_MINIMIZED) IWS = " + InternalWindowState.ToString() + " Bounds = " + Bounds.ToString() + " SWB = " + StoredWindowBounds.ToString());
                        // Full screen is dropped before minimising. The state the window came from
                        // is recorded so that SIZE_RESTORED can re-enter full screen for
                        // MinimizedFromMaximized.
                        SetFullscreen(false, false);
                        this.WindowState = FormWindowState.Minimized;

                        if (this.InternalWindowState == InternalWindowStates.Maximized)
                        {
                            this.InternalWindowState = InternalWindowStates.MinimizedFromMaximized;
                        }
                        else
                        {
                            this.InternalWindowState = InternalWindowStates.MinimizedFromWindowed;
                        }
                        break;

                    case 0x0000:    // WM_SIZE - SIZE_RESTORED
                        Trace.WriteLine("WM_SIZE (SIZE_RESTORED) IWS = " + InternalWindowState.ToString() + " Bounds = " + Bounds.ToString() + " SWB = " + StoredWindowBounds.ToString());
                        switch(this.InternalWindowState)
                        {
                            case InternalWindowStates.Maximized:
                                // This message is not passed to base; the window's size and
                                // position come from restoreFromMultiMonitors instead.
                                SetFullscreen(false, false);
                                restoreFromMultiMonitors();
                                this.InternalWindowState = InternalWindowStates.Windowed;
                                break;

                            // Base handling runs first, so the window is un-minimised before full
                            // screen is requested again. The state stays MinimizedFromMaximized
                            // until maximizeOverAllMonitors sets Maximized.
                            case InternalWindowStates.MinimizedFromMaximized:
                                base.WndProc(ref m); // Won't get SIZE_MAXIMIZED
                                SetFullscreen(true, false);
                                break;

                            // Here full screen is cleared and the state is set before base
                            // handling, the reverse order of the case above.
                            case InternalWindowStates.MinimizedFromWindowed:
                                SetFullscreen(false, false);
                                this.InternalWindowState = InternalWindowStates.Windowed;
                                base.WndProc(ref m);   // Don't get WM_SIZE_RESTORED on unmaximise
                                break;

                            case InternalWindowStates.Windowed:
                                base.WndProc(ref m);   // Don't get WM_SIZE_RESTORED on unmaximise
                                break;
                        }
                        break;

                    default:
                        base.WndProc(ref m);
                        break;

                }
                this.BlockWndProcRecursion = false;
            }
            else if (m.Msg == 0x0232 && !BlockWndProcRecursion)
            {
                // When a windowed form finishes being dragged or sized, its new bounds become
                // StoredWindowBounds and are saved. In the other states the move is ignored, so
                // full-screen or minimised geometry is never stored as the windowed rectangle.
                // This branch does not call base.WndProc.
                Trace.WriteLine("WM_EXITSIZEMOVE IWS = " + InternalWindowState.ToString() + " Bounds = " + Bounds.ToString() + " SWB = " + StoredWindowBounds.ToString());
                switch(this.InternalWindowState)
                {
                    case InternalWindowStates.Maximized:
                    case InternalWindowStates.MinimizedFromMaximized:
                    case InternalWindowStates.MinimizedFromWindowed:
                        break;

                    case InternalWindowStates.Windowed:
                        StoredWindowBounds = Bounds;
                        break;

                }
            }
            else if (m.Msg == /*WM_DEVICECHANGE*/ 0x0219)
            {
                // Hands the message's own values to the control: WParam the change type, LParam
                // the pointer to the device data, at full pointer width.
                ((MSTSCLib.IMsRdpClientNonScriptable)axMsRdpClient71.GetOcx()).NotifyRedirectDeviceChange((ulong)m.WParam.ToInt64(), m.LParam.ToInt64());
            }
            else
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Answers the control's close-confirmation request with yes, so the close goes ahead.
        /// </summary>
        private void ConfirmClose(object sender, AxMSTSCLib.IMsTscAxEvents_OnConfirmCloseEvent e)
        {
            e.pfAllowClose = true;
        }

        // Dispose - Automatically added by windows form designer
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}

/// <summary>
/// The ViewerSettings class gives you access to settings from 4 different levels.
/// From top torbottom, they are: 
/// 1) Current user setting for the current connection
/// 2) Local machine setting for the current connection
/// 3) Current user setting for all connections
/// 4) Local machine setting for all connections
/// Use SetSetting and GetSetting to perform operations on the user settings, 
/// levels 1 and 3 above. The remaining 2 levels (2 & 4)are under Control  Panel
/// control and only an administrator account should be able to modify those levels.
/// Perform the write to the registry immediately.  Failures are silent.
/// </summary>
namespace Obrotro.RDPViewer
{
    /// <summary>
    /// Keys are opened lazily by tryInitKeys and released by Commit. Every read or write reopens
    /// any key that is missing, so Commit can safely be called between uses.
    /// </summary>
    internal class ViewerSettings
    {
        private string connection; //Connection identifier.

        /*The same strings are being used on the registry in various places. This means that if you ever 
        change these strings (the search path), then you'll need to modify 
        the places on the registry for these changes to take effect*/
        private const string GLOBAL_SETTINGS_KEY =
            @"Software\Obrotro\XenDesktop\RDPViewer";
        /// <summary>
        /// The Rectangle overloads below store this as four DWORD values: WindowedBoundsLocationX,
        /// WindowedBoundsLocationY, WindowedBoundsSizeWidth and WindowedBoundsSizeHeight.
        /// </summary>
        private const string WINDOWED_BOUNDS_SETTING = "WindowedBounds";
        private const string INTERNAL_WINDOW_STATE_SETTING = "InternalWindowState";
        private const string USE_SINGLE_MONITOR = "SingleMonitorSession";

        /*Windows Registry keys used to indicate the RDP configuration at different levels.*/
        private RegistryKey userSettingsKey;
        /// <summary>
        /// These three keys are opened read-only and stay null when the key does not exist. The
        /// user connection key is created if absent and is the only one that can be written.
        /// </summary>
        private RegistryKey localMachineSettingsKey;
        private RegistryKey userGlobalKey;
        private RegistryKey localMachineGlobalKey;
        private readonly object lockObject = new object();

        /// <summary>
        /// Reads only the bool form of the single-monitor flag: the value must be a DWORD, and any
        /// non-zero value means true.
        /// </summary>
        internal ViewerSettings(string connectionName)
        {
            connection = connectionName;
            tryInitKeys();
            _singleMonitor = GetSetting(USE_SINGLE_MONITOR, typeof(bool)) as bool?;
        }

        ~ViewerSettings()
        {
            Commit();
        }

        /*sets up appropriate windows registry keys to store/read manager specific settings.*/
        private void tryInitKeys()
        {
            // Opens each key only when its field is null, so a call after Commit reopens exactly
            // the keys that were closed.
            lock (lockObject)
            {
                if (userSettingsKey == null)
                {
                    // CreateSubKey makes the per-user connection key if it is missing, so opening
                    // a viewer leaves that key behind even before anything is saved.
                    userSettingsKey = Registry.CurrentUser.CreateSubKey(@"Software\Obrotro\XenDesktop\RDPViewer\" + connection);
                }

                if (localMachineSettingsKey == null)
                {
                    localMachineSettingsKey = Registry.LocalMachine.OpenSubKey(@"Software\Obrotro\XenDesktop\RDPViewer\" + connection);
                }

                if (userGlobalKey == null)
                {
                    userGlobalKey = Registry.CurrentUser.OpenSubKey(GLOBAL_SETTINGS_KEY);
                }

                if (localMachineGlobalKey == null)
                {
                    localMachineGlobalKey = Registry.LocalMachine.OpenSubKey(GLOBAL_SETTINGS_KEY);
                }
            }
        }

        /// <summary>
        /// Writes already happen immediately in SetSetting. Commit only closes the four handles and
        /// nulls them so the next access reopens them.
        /// </summary>
        internal void Commit()
        {
            lock (lockObject)
            {
                if (userSettingsKey != null)
                {
                    userSettingsKey.Close();
                    userSettingsKey = null;
                }
            
                if (localMachineSettingsKey != null)
                {
                    localMachineSettingsKey.Close();
                    localMachineSettingsKey = null;
                }

                if (userGlobalKey != null)
                {
                    userGlobalKey.Close();
                    userGlobalKey = null;
                }

                if (localMachineGlobalKey != null)
                {
                    localMachineGlobalKey.Close();
                    localMachineGlobalKey = null;
                }
            }
        }

        /*Return a setting*/
        public object GetSetting(string settingName)
        {
            // Each level is consulted only while no value has been found yet. For example, a
            // WindowedBoundsLocationX set only under the machine global key is still returned when
            // no user or connection level has one.
            try
            {
                tryInitKeys();
                lock (lockObject)
                {
                    object val = null;
                    //Get value from local user's regisrty entries.
                    
                    if (userSettingsKey != null)
                    {
                        val = userSettingsKey.GetValue(settingName);
                    }
                    
                    if ((val == null) && (localMachineSettingsKey != null))
                    {
                        //if local user entry is not found, then search local machine registry keys.
                        val = localMachineSettingsKey.GetValue(settingName);
                    }
                    
                    if ((val == null) && (userGlobalKey != null))
                    {
                        //if local machine entry is not found check the global user entries.
                        val = userGlobalKey.GetValue(settingName);
                    }

                    if ((val == null) && (localMachineGlobalKey != null))
                    {
                        //if global user entry is not found check the global local machine entries.
                        val = localMachineGlobalKey.GetValue(settingName);
                    }

                    return val;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Composite types are built from several values and need every part. A Rectangle needs
        /// four DWORDs and returns null if any is missing or is not an int. Each part is looked up
        /// separately, so the parts may come from different levels.
        /// </summary>
        public object GetSetting(string settingName, Type returnType)
        {
            if (returnType == typeof(Point))
            {
                int? X = GetSetting(settingName + "X") as int?;
                int? Y = GetSetting(settingName + "Y") as int?;
                if (X != null && Y != null)
                {
                    return new Point((int)X, (int)Y);
                }
            }
            else if (returnType == typeof(Size))
            {
                int? width = GetSetting(settingName + "Width") as int?;
                int? height = GetSetting(settingName + "Height") as int?;
                if (width != null && height != null)
                {
                    return new Size((int)width, (int)height);
                }
            }
            else if (returnType == typeof(Rectangle))
            {
                Point? pLocation = GetSetting(settingName + "Location", typeof(Point)) as Point?;
                Size? sSize = GetSetting(settingName + "Size", typeof(Size)) as Size?;
                if (pLocation != null && sSize != null)
                {
                    return new Rectangle((Point)pLocation, (Size)sSize);
                }
            }
            else if (returnType == typeof(bool))
            {
                // A bool is stored as a DWORD, and any non-zero value reads as true. A value
                // stored as a string reads as null.
                int? asInt = GetSetting(settingName) as int?;
                if (asInt != null)
                {
                    return asInt != 0;
                }
            }
            else
            {
                return GetSetting(settingName);
            }
            return null;
        }

        public void SetSetting(string settingName, string settingValue)
        {
            SetSetting(settingName, settingValue, RegistryValueKind.String);
        }

        public void SetSetting(string settingName, int settingValue)
        {
            SetSetting(settingName, settingValue, RegistryValueKind.DWord);
        }
        
        public void SetSetting(string settingName, bool settingValue)
        {
            SetSetting(settingName, (settingValue ? 1 : 0), RegistryValueKind.DWord);
        }

        public void SetSetting(string settingName, Point settingValue)
        {
            SetSetting(settingName + "X", settingValue.X);
            SetSetting(settingName + "Y", settingValue.Y);
        }

        public void SetSetting(string settingName, Size settingValue)
        {
            SetSetting(settingName + "Width", settingValue.Width);
            SetSetting(settingName + "Height", settingValue.Height);
        }

        public void SetSetting(string settingName, Rectangle settingValue)
        {
            SetSetting(settingName + "Location", settingValue.Location);
            SetSetting(settingName + "Size", settingValue.Size);
        }

        /// <summary>
        /// Only userSettingsKey is ever written; the machine and global levels are only read by
        /// this class.
        /// </summary>
        public void SetSetting(string settingName, object settingValue, RegistryValueKind regType)
        {
            try
            {
                tryInitKeys();
                lock (lockObject)
                {
                    userSettingsKey.SetValue(settingName, settingValue, regType);
                }
            }
            catch
            {
            }
        }
        
        /// <summary>
        /// Parses the name case-insensitively. Null text or an unknown name gives null, because
        /// Enum.Parse throws an ArgumentException, or its subclass ArgumentNullException, for
        /// these.
        /// </summary>
        private object EnumValueFromText(string enumTextValue, Type enumType)
        {
            try
            {
                return Enum.Parse(enumType, enumTextValue, true);
            }
            catch(ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Null when any of the four parts is missing. Assigning null writes nothing, so stored
        /// bounds are never erased through this property.
        /// </summary>
        internal Rectangle? WindowBounds
        {
            get
            {
                return GetSetting(WINDOWED_BOUNDS_SETTING, typeof(Rectangle)) as Rectangle?;
            }
            set
            {
                if (value != null)
                {
                    SetSetting(WINDOWED_BOUNDS_SETTING, (Rectangle)value);
                }
            }
        }

        private bool? _singleMonitor;
        internal bool SingleMonitor
        {
            // A flag not set at any level counts as false, which means multi-monitor.
            get { return _singleMonitor == true; }
        }

        private InternalWindowStates? _internalWindowState;
        internal InternalWindowStates InternalWindowState
        {
            // Loaded on first use from a string holding the enum name, such as "Windowed". The
            // result is cached, so later registry changes are not seen. An unreadable value falls
            // back to the default below without writing it.
            get
            {
                if (_internalWindowState == null)
                {
                    _internalWindowState = EnumValueFromText(GetSetting(INTERNAL_WINDOW_STATE_SETTING) as string, typeof(InternalWindowStates)) as InternalWindowStates?;
                }
                if (_internalWindowState == null)
                {
                    _internalWindowState = InternalWindowStates.Maximized;  // Default to maximized, gives least problems
                }
                return (InternalWindowStates)_internalWindowState;
            }

            set
            {
                // Stored as the enum name, matching the parse in the getter, and cached so the
                // getter does not go back to the registry.
                SetSetting(INTERNAL_WINDOW_STATE_SETTING, value.ToString());
                _internalWindowState = value;
            }
        }
    }
}
