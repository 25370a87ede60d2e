using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using MSTSCLib;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using Xunit;

namespace Obrotro.RDPViewer.Tests
{
    /// <summary>
    /// One test for each thing the viewer does, through the form as Program builds it.
    /// </summary>
    public class ViewerTests
    {
        [Fact]
        public void OpensASessionFromAFilePath()
        {
            Viewer.OnUiThread(() =>
            {
                string path = Path.GetTempFileName();
                // Viewer.File also clears this title's registry key, so the session starts with no
                // stored bounds or state.
                System.IO.File.WriteAllText(path, Viewer.File("Viewer path"));
                using (var listener = new Listener())
                using (var viewer = listener.Connect(new Viewer("IcaFilePath=" + path)))
                {
                    Assert.Equal("Viewer path - Desktop Viewer (RDP)", viewer.Form.Text);
                    Assert.Equal("localhost", viewer.Control.Server);
                    Assert.Equal("LAB", viewer.Control.Domain);
                    // With nothing stored, the remote desktop takes the size of the screen holding
                    // the form.
                    Assert.Equal(Screen.FromRectangle(viewer.Form.Bounds).Bounds.Size, new Size(viewer.Control.DesktopWidth, viewer.Control.DesktopHeight));
                }
            });
        }

        [Fact]
        public void InlineTextWinsOverAPathAndAnEmptyOrMissingTitleFallsBackToTheSection()
        {
            Viewer.OnUiThread(() =>
            {
                // Two title cases: a Title= line with no value, and no Title line at all.
                foreach (string title in new[] { "Title=\n", "" })
                {
                    // Renaming Desk renames both the [ApplicationServers] entry and its section,
                    // so the expected title is the section name; the path names no file, so the
                    // title shows that the inline text was read.
                    using (var viewer = new Viewer("IcaFilePath=/nonexistent/desk.ica", "IcaFileContent=" + Viewer.File("Viewer inline").Replace("Desk", "Viewer inline").Replace("Title=Viewer inline\n", title)).Show())
                    {
                        Assert.Equal("Viewer inline - Desktop Viewer (RDP)", viewer.Form.Text);
                    }
                }
            });
        }

        [Fact]
        public void AppliesOnlyTheRdpSettingsThatArePresent()
        {
            Viewer.OnUiThread(() =>
            {
                using (var viewer = Viewer.Inline("Viewer settings", "RDP-RedirectClipboard=Off\nRDP-RedirectDrives=yes\nRDP-RedirectDynamicDevices=On\nRDP-VideoPlaybackMode=2\nRDP-AudioCaptureRedirectionMode=1\n"))
                {
                    var settings = viewer.Control.AdvancedSettings8;
                    // Set to true before Show so the test can see which settings the file
                    // overwrites: RedirectClipboard=Off turns it off, while RedirectPrinters,
                    // absent from the file, stays true.
                    settings.RedirectClipboard = true;
                    settings.RedirectPrinters = true;
                    viewer.Show();
                    Assert.False(settings.RedirectClipboard);
                    Assert.True(settings.RedirectDrives);
                    Assert.True(viewer.Control.RedirectDynamicDevices);
                    Assert.Equal(2u, settings.VideoPlaybackMode);
                    Assert.True(settings.AudioCaptureRedirectionMode);
                    Assert.True(settings.RedirectPrinters);
                    // Absent from the file, so it keeps the stub's default of false.
                    Assert.False(settings.EnableAutoReconnect);
                    Assert.True(viewer.Control.UseMultimon);
                }
            });
        }

        [Fact]
        public void RedirectsTheNamedDevicesByDescriptionOrInstanceId()
        {
            Viewer.OnUiThread(() =>
            {
                Environment.SetEnvironmentVariable("RDP_DEVICES", "USB Camera|USB\\VID_1;Scanner|USB\\VID_2;Printer|LPT1");
                try
                {
                    // Entry 0 matches the camera by description, and entry 1 matches the printer
                    // by its instance id LPT1 once trimmed; there is no entry 2, and the scanner
                    // is expected off, so entries after the first gap in numbering are not read.
                    using (var viewer = Viewer.Inline("Viewer devices", "RDP-RedirectDevice-0=USB Camera\nRDP-RedirectDevice-1= LPT1 \nRDP-RedirectDevice-3=Scanner\n").Show())
                    {
                        IMsRdpDevice[] devices = viewer.Control.DeviceCollection.DeviceByIndex;
                        Assert.Equal(new[] { true, false, true }, Array.ConvertAll(devices, d => d.RedirectionState));
                    }
                }
                finally
                {
                    Environment.SetEnvironmentVariable("RDP_DEVICES", null);
                }
            });
        }

        [Fact]
        public void ReopensAtStoredBoundsAndStoresTheBoundsOfAMove()
        {
            Viewer.OnUiThread(() =>
            {
                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer placement", stored: s => s.WindowBounds = new Rectangle(60, 50, 500, 400))))
                {
                    Assert.Equal(new Rectangle(60, 50, 500, 400), viewer.Form.Bounds);
                    // Moving the form and ending the move with WM_EXITSIZEMOVE must store the new
                    // bounds.
                    viewer.Form.Bounds = new Rectangle(90, 70, 520, 410);
                    viewer.Send(0x0232 /*WM_EXITSIZEMOVE*/, 0);
                    Assert.Equal(new Rectangle(90, 70, 520, 410), Viewer.Settings("Viewer placement", s => s.WindowBounds));
                }
            });
        }

        [Fact]
        public void BoundsOffEveryScreenGiveEightyPercentOfTheWorkingArea()
        {
            Viewer.OnUiThread(() =>
            {
                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer placement off screen", stored: s => s.WindowBounds = new Rectangle(-5000, -5000, 500, 400))))
                {
                    Size area = Screen.PrimaryScreen.WorkingArea.Size;
                    // Stored bounds at -5000,-5000 touch no screen, so the form gets 80% of the
                    // primary working area, truncated: a 1920 by 1040 area gives 1536 by 832.
                    Assert.Equal(new Size((int)(area.Width * 0.8), (int)(area.Height * 0.8)), viewer.Form.Size);
                }
            });
        }

        [Fact]
        public void StoredStateDecidesFullScreenOnConnectAndIsWrittenOnClose()
        {
            Viewer.OnUiThread(() =>
            {
                foreach (var state in new[] { InternalWindowStates.Windowed, InternalWindowStates.Maximized })
                {
                    using (var listener = new Listener())
                    using (var viewer = listener.Connect(Viewer.Inline("Viewer state", stored: s => s.InternalWindowState = state)))
                    {
                        Application.DoEvents();
                        // The maximized case also sends SIZE_MAXIMIZED and then expects FullScreen
                        // on; the windowed case sends nothing and expects it off.
                        if (state == InternalWindowStates.Maximized) viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_MAXIMIZED);
                        Assert.Equal(state == InternalWindowStates.Maximized, viewer.Control.FullScreen);
                        viewer.Form.Close();
                    }
                    // After the form closes, the state it ran in is read back from the registry.
                    Assert.Equal(state, Viewer.Settings("Viewer state", s => s.InternalWindowState));
                }
            });
        }

        [Fact]
        public void FullScreenCoversTheScreensAndLeavingItBringsTheTitleBarBack()
        {
            Viewer.OnUiThread(() =>
            {
                Action<ViewerSettings> stored = s =>
                {
                    s.InternalWindowState = InternalWindowStates.Windowed;
                    // A Y of -100 puts the top edge off screen when the primary screen starts at
                    // 0.
                    s.WindowBounds = new Rectangle(80, -100, 500, 400);
                };
                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer full screen", stored: stored)))
                {
                    viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_MAXIMIZED);
                    Assert.Equal(FormBorderStyle.None, viewer.Form.FormBorderStyle);
                    // Full screen removes the border, fills the primary screen's bounds and sets
                    // WS_MAXIMIZE in the style read through PInvoke.GetWindowLong.
                    Assert.Equal(Screen.PrimaryScreen.Bounds, viewer.Form.Bounds);
                    var style = (WINDOW_STYLE)PInvoke.GetWindowLong((HWND)viewer.Form.Handle, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
                    Assert.True(style.HasFlag(WINDOW_STYLE.WS_MAXIMIZE));

                    viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_RESTORED);
                    Assert.Equal(FormBorderStyle.Sizable, viewer.Form.FormBorderStyle);
                    Assert.False(viewer.Control.FullScreen);
                    // Restoring keeps X and size but moves the top edge to the screen's top, so
                    // the title bar is visible again.
                    Assert.Equal(new Rectangle(80, Screen.PrimaryScreen.Bounds.Y, 500, 400), viewer.Form.Bounds);
                }
            });
        }

        [Fact]
        public void MinimiseAndRestoreReturnToTheStateLeft()
        {
            Viewer.OnUiThread(() =>
            {
                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer minimise", stored: s => s.InternalWindowState = InternalWindowStates.Windowed)))
                {
                    // The first pass minimises from full screen, the second from windowed; both
                    // times minimising turns FullScreen off, and restoring must bring back the
                    // earlier state.
                    foreach (bool fullScreen in new[] { true, false })
                    {
                        if (fullScreen) viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_MAXIMIZED);
                        viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_MINIMIZED);
                        Assert.False(viewer.Control.FullScreen);
                        viewer.Form.WindowState = FormWindowState.Normal;
                        viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_RESTORED);
                        Assert.Equal(fullScreen, viewer.Control.FullScreen);
                        Assert.Equal(fullScreen ? FormBorderStyle.None : FormBorderStyle.Sizable, viewer.Form.FormBorderStyle);
                        // Leaves full screen so the second pass starts windowed.
                        if (fullScreen) viewer.Send(Viewer.WM_SIZE, Viewer.SIZE_RESTORED);
                    }
                }
            });
        }

        [Fact]
        public void ADisconnectClosesTheViewerAndClosingDisconnectsAndSaves()
        {
            Viewer.OnUiThread(() =>
            {
                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer close")))
                {
                    listener.Accepted.Close();
                    Assert.True(Viewer.Pump(() => viewer.Form.IsDisposed));
                }

                using (var listener = new Listener())
                using (var viewer = listener.Connect(Viewer.Inline("Viewer close")))
                {
                    viewer.Form.Bounds = new Rectangle(70, 60, 450, 350);
                    viewer.Form.Close();
                    var stream = listener.Accepted.GetStream();
                    stream.ReadTimeout = 5000;
                    // A zero-byte read means the viewer's close shut the connection; the
                    // five-second timeout turns a hang into a failure.
                    Assert.Equal(0, stream.Read(new byte[1], 0, 1));
                    Assert.Equal(0, viewer.Control.Connected);
                }
                // The bounds set just before closing and the Windowed state are what closing
                // stored.
                Assert.Equal(new Rectangle(70, 60, 450, 350), Viewer.Settings("Viewer close", s => s.WindowBounds));
                Assert.Equal(InternalWindowStates.Windowed, Viewer.Settings("Viewer close", s => s.InternalWindowState));
            });
        }

        [Fact]
        public void DeviceChangeReachesTheControlWithItsOwnValues()
        {
            Viewer.OnUiThread(() =>
            {
                var output = new StringWriter();
                var console = Console.Out;
                Console.SetOut(output);
                try
                {
                    using (var viewer = Viewer.Inline("Viewer device change"))
                    {
                        viewer.Send(0x0219 /*WM_DEVICECHANGE*/, 0x8000, 0x123456789);
                    }
                }
                finally
                {
                    Console.SetOut(console);
                }
                // lParam 0x123456789 prints as 4886718345, so a value past 32 bits reaches the
                // control unchanged, and wParam prints as sixteen hex digits.
                Assert.Contains("NotifyRedirectDeviceChange 0x0000000000008000 4886718345", output.ToString());
            });
        }
    }
}
