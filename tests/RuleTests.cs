/*
 * Checks small rules of the viewer: how IniFile reads names, values and typed values, how a
 * connection address reaches the control, and how ViewerSettings reads and stores values in the
 * registry. The address and monitor cases build a real viewer on the shared UI thread. The
 * registry cases go through Viewer.Settings, so each settings instance is committed and closed at
 * once.
 */
using System;
using System.Drawing;
using Microsoft.Win32;
using Obrotro.DesktopViewer.Utilities;
using Xunit;

namespace Obrotro.RDPViewer.Tests
{
    /// <summary>
    /// The rules that the viewer rests on: reading the connection file, the address, and the settings.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void IniFileReadsTheServerSectionIgnoringCase()
        {
            // First= is the first entry under [applicationservers], so [FIRST] becomes the server
            // section despite its different case; Second comes later and is reached only by name.
            var file = new IniFile("; comment\r\n[applicationservers]\r\nFirst=\r\nSecond=\r\n\r\n[FIRST]\r\nKey = value \r\nOn=YES\r\nOff=off\r\nOdd=maybe\r\nNumber=42\r\nNegative=-1\r\n[Second]\r\nKey=other\r\n");
            Assert.Equal("First", file.ServerSection);
            // Only the key is trimmed, so 'Key = value ' matches key and keeps both spaces around
            // value.
            Assert.Equal(" value ", file.GetValue(null, "key"));
            Assert.Equal("other", file.GetValue("second", "KEY"));
            Assert.Null(file.GetValue(null, "Missing"));
            Assert.Null(file.GetValue("Missing", "Key"));
            Assert.True(file.GetBoolValueIfPresent(null, "On"));
            Assert.False(file.GetBoolValueIfPresent(null, "Off"));
            Assert.Null(file.GetBoolValueIfPresent(null, "Odd"));
            Assert.Null(file.GetBoolValueIfPresent(null, "Missing"));
            Assert.Equal(42u, file.GetUIntValueIfPresent(null, "Number"));
            // NumberStyles.None allows no sign, so -1 gives null rather than a number.
            Assert.Null(file.GetUIntValueIfPresent(null, "Negative"));
            Assert.Null(file.GetUIntValueIfPresent(null, "Odd"));
        }

        /// <summary>
        /// A trailing :port is dropped, and a bare or bracketed IPv6 address reaches the control
        /// without brackets.
        /// </summary>
        [Theory]
        [InlineData("desk.invalid:3389", "desk.invalid")]
        [InlineData("[::1]:3389", "::1")]
        [InlineData("::1", "::1")]
        [InlineData("[::1]", "::1")]
        public void DropsOnlyATrailingPort(string address, string server)
        {
            Viewer.OnUiThread(() =>
            {
                using (var viewer = Viewer.Inline("Rule address", "", address).Show())
                {
                    // Mono names a resolved IPv6 address with a scope of its own, as in "::1%42".
                    string given = viewer.Control.Server;
                    Assert.True(given == server || given.StartsWith(server + "%", StringComparison.Ordinal), given);
                }
            });
        }

        [Fact]
        public void SingleMonitorSessionKeepsMultimonOff()
        {
            Viewer.OnUiThread(() =>
            {
                using (var viewer = Viewer.Inline("Rule single monitor", stored: s => s.SetSetting("SingleMonitorSession", true)).Show())
                {
                    // A stored SingleMonitorSession of true must leave UseMultimon off.
                    Assert.False(viewer.Control.UseMultimon);
                }
            });
        }

        [Fact]
        public void SettingsAreReadFromFourLevelsInOrder()
        {
            const string global = @"Software\Obrotro\XenDesktop\RDPViewer", connection = global + @"\Rule levels";
            // Precedence from first to last: the connection's key under CurrentUser, then under
            // LocalMachine, then the shared key under CurrentUser, then under LocalMachine.
            var levels = new[] { Registry.CurrentUser, Registry.LocalMachine, Registry.CurrentUser, Registry.LocalMachine };
            var paths = new[] { connection, connection, global, global };
            // Under Mono, closing a key kills the other open handles of it: let stray ones go first,
            // and hold none open here.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            for (int level = 0; level < levels.Length; level++)
            {
                using (var key = levels[level].CreateSubKey(paths[level])) key.SetValue("RuleProbe", level, RegistryValueKind.DWord);
            }
            for (int level = 0; level < levels.Length; level++)
            {
                // By this pass every earlier level has been deleted, so the first value left is
                // read; pass 2, for example, finds 2 from the shared CurrentUser key.
                Assert.Equal(level, Viewer.Settings("Rule levels", s => s.GetSetting("RuleProbe")));
                using (var key = levels[level].CreateSubKey(paths[level])) key.DeleteValue("RuleProbe");
            }
            // With all four deleted, the setting reads as null.
            Assert.Null(Viewer.Settings("Rule levels", s => s.GetSetting("RuleProbe")));
        }

        [Fact]
        public void SettingsStoreBoundsAsFourDwordsAndReadUnknownStateAsMaximized()
        {
            // Called only to delete any key left by an earlier run.
            Viewer.File("Rule values");
            Viewer.Settings("Rule values", s => s.WindowBounds = new Rectangle(1, 2, 3, 4));
            Viewer.Settings("Rule values", s => { s.SetSetting("InternalWindowState", "Sideways"); return 0; });
            using (var key = Registry.CurrentUser.OpenSubKey(Viewer.ConnectionsKey + "Rule values"))
            {
                // The bounds (1,2,3,4) are stored as four values, WindowedBoundsLocationX through
                // WindowedBoundsSizeHeight, holding 1, 2, 3 and 4.
                Assert.Equal(new object[] { 1, 2, 3, 4 }, Array.ConvertAll(new[] { "LocationX", "LocationY", "SizeWidth", "SizeHeight" }, part => key.GetValue("WindowedBounds" + part)));
                Assert.Equal(RegistryValueKind.DWord, key.GetValueKind("WindowedBoundsSizeHeight"));
            }
            Assert.Equal(new Rectangle(1, 2, 3, 4), Viewer.Settings("Rule values", s => s.WindowBounds));
            // The unknown stored text Sideways reads back as Maximized.
            Assert.Equal(InternalWindowStates.Maximized, Viewer.Settings("Rule values", s => s.InternalWindowState));
        }
    }
}
