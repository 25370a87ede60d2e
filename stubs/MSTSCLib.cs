// Stand-in for the interop types of the RDP ActiveX control (MSTSCLib), which this machine lacks:
// no COM, and no package serves them. Only the members that the viewer uses are here.
using System;

namespace MSTSCLib
{
    public interface IMsTscNonScriptable
    {
        string ClearTextPassword { set; }
    }

    public interface IMsRdpClientNonScriptable : IMsTscNonScriptable
    {
        void NotifyRedirectDeviceChange(ulong wParam, long lParam);
    }

    public interface IMsRdpClientNonScriptable3 : IMsRdpClientNonScriptable
    {
        string ConnectionBarText { get; set; }
        bool RedirectDynamicDrives { get; set; }
        bool RedirectDynamicDevices { get; set; }
        IMsRdpDeviceCollection DeviceCollection { get; }
    }

    public interface IMsRdpClientNonScriptable5 : IMsRdpClientNonScriptable3
    {
        bool UseMultimon { get; set; }
    }

    public interface IMsRdpDeviceCollection
    {
        uint DeviceCount { get; }
        IMsRdpDevice[] DeviceByIndex { get; }
    }

    public interface IMsRdpDevice
    {
        string DeviceDescription { get; }
        string DeviceInstanceId { get; }
        bool RedirectionState { get; set; }
    }

    /// <summary>
    /// The devices that this machine offers, read from RDP_DEVICES: "description|instance id"
    /// entries separated by ';'. None when the variable is unset.
    /// </summary>
    public class MsRdpDeviceCollection : IMsRdpDeviceCollection
    {
        private readonly IMsRdpDevice[] devices;

        public MsRdpDeviceCollection()
        {
            string offered = Environment.GetEnvironmentVariable("RDP_DEVICES") ?? "";
            devices = Array.ConvertAll(offered.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries), entry =>
            {
                string[] parts = entry.Split('|');
                return (IMsRdpDevice)new MsRdpDevice { DeviceDescription = parts[0], DeviceInstanceId = parts.Length > 1 ? parts[1] : "" };
            });
        }

        public uint DeviceCount { get { return (uint)devices.Length; } }
        public IMsRdpDevice[] DeviceByIndex { get { return devices; } }
    }

    public class MsRdpDevice : IMsRdpDevice
    {
        public string DeviceDescription { get; set; }
        public string DeviceInstanceId { get; set; }
        public bool RedirectionState { get; set; }
    }

    /// <summary>
    /// One object behind AdvancedSettings, AdvancedSettings5 and AdvancedSettings8.
    /// </summary>
    public class MsRdpClientAdvancedSettings
    {
        public int ContainerHandledFullScreen { get; set; }
        public uint AuthenticationLevel { get; set; }
        public bool RedirectDirectX { get; set; }
        public uint NetworkConnectionType { get; set; }
        public int PerformanceFlags { get; set; }
        public bool EnableAutoReconnect { get; set; }
        public bool RedirectClipboard { get; set; }
        public bool RedirectDrives { get; set; }
        public bool RedirectPrinters { get; set; }
        public bool RedirectDevices { get; set; }
        public bool RedirectSmartCards { get; set; }
        public uint VideoPlaybackMode { get; set; }
        public uint AudioRedirectionMode { get; set; }
        public bool AudioCaptureRedirectionMode { get; set; }
    }
}
