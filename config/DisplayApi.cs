using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The monitors attached to the desktop and their display modes, read through user32.
/// </summary>
internal static class DisplayApi {
    private const int EnumCurrentSettings=-1,AttachedToDesktop=1;

    /// <summary>
    /// The DEVMODEA structure. Only the size, the resolution and the refresh rate are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
    public struct Mode {
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string deviceName;
        public ushort specVersion,driverVersion,size,driverExtra; public uint fields;
        public int positionX,positionY; public uint orientation,fixedOutput;
        public short color,duplex,yResolution,ttOption,collate;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string formName;
        public ushort logPixels; public uint bitsPerPel,width,height,displayFlags,hz;
        public uint icmMethod,icmIntent,mediaType,ditherType,reserved1,reserved2,panningWidth,panningHeight;
    }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Ansi)]
    private struct Device {
        public int size;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=32)] public string name;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)] public string description;
        public int stateFlags;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)] public string id;
        [MarshalAs(UnmanagedType.ByValTStr,SizeConst=128)] public string key;
    }
    public sealed class Monitor {
        public string Id, Name; public Mode Current; public List<Mode> Modes=new List<Mode>();
        public override string ToString(){return Name+" ("+Id+")";}
    }

    [DllImport("user32.dll",EntryPoint="EnumDisplayDevicesA",CharSet=CharSet.Ansi)] private static extern bool EnumDisplayDevices(string device,uint index,ref Device info,uint flags);
    [DllImport("user32.dll",EntryPoint="EnumDisplaySettingsA",CharSet=CharSet.Ansi)] private static extern bool EnumDisplaySettings(string device,int index,ref Mode mode);
    [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();

    /// <summary>
    /// Without DPI awareness Windows scales the window and reports scaled sizes, so the real
    /// pixel sizes would not match the modes listed.
    /// </summary>
    public static void EnableDpiAwareness(){SetProcessDPIAware();}

    /// <summary>
    /// The desktop's current mode comes first as Current, and Modes holds every mode the device
    /// reports, in its order.
    /// </summary>
    public static List<Monitor> List(){
        var monitors=new List<Monitor>();
        var device=new Device{size=Marshal.SizeOf(typeof(Device))};
        for(uint i=0;EnumDisplayDevices(null,i,ref device,0);i++,device=new Device{size=Marshal.SizeOf(typeof(Device))}){
            if((device.stateFlags&AttachedToDesktop)==0)continue;
            var monitor=new Monitor{Id=device.name,Name=device.description};
            var mode=NewMode();if(!EnumDisplaySettings(device.name,EnumCurrentSettings,ref mode))continue;monitor.Current=mode;
            for(int m=0;EnumDisplaySettings(device.name,m,ref mode);m++,mode=NewMode())monitor.Modes.Add(mode);
            monitors.Add(monitor);
        }
        return monitors;
    }
    private static Mode NewMode(){return new Mode{size=(ushort)Marshal.SizeOf(typeof(Mode))};}
}
