/*
 * Installs or removes a root-enumerated virtual display device and its driver. Run dispatches on
 * args[0]: the uninstall switch goes to Uninstall, and any other value installs from an INF
 * folder. Install first writes the settings XML and a registry value pointing at it, creates the
 * device only when DeviceExists finds none, then forces the driver onto HwId. Every step is logged
 * to the console and a temp log, and the exit code is 0 on success, 1 on error or 2 when the INF
 * is missing. Uninstall splits pnputil's text output into blocks to find instance IDs and
 * published driver names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace ValdeLio {
// vdd-setup.cs - installs or removes the phone monitor (a virtual display driver).
//
// Installing a display driver needs administrator rights, so this runs elevated.
//
//   <mode> [vdd-dir]      install MttVDD.inf from vdd-dir (default: vdd beside the exe)
//   --vdd-uninstall       remove
// Everything written also goes to %TEMP%\valdelio-vdd-setup.log.
public static class VddSetup {
    /// <summary>
    /// Written as the new device's hardware ID and matched by UpdateDriverForPlugAndPlayDevices;
    /// DeviceExists also searches for the part after the backslash.
    /// </summary>
    public const string HwId = "Root\\MttVDD";
    public const string SettingsDir = "C:\\VirtualDisplayDriver";

    public static int Run(string[] args) {
        string log = Path.Combine(Path.GetTempPath(), "valdelio-vdd-setup.log");
        // Sortable ISO-style timestamps; a failed log write does not stop setup.
        Action<string> L = s => { Console.WriteLine(s); try { File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + s + "\r\n"); } catch { } };
        try {
            // An empty args array throws here and lands in the catch, returning 1.
            if (args[0] == "--vdd-uninstall") { Uninstall(L); return 0; }
            string tray = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vdd");
            string inf = Path.Combine(tray, "MttVDD.inf");
            // Checked before anything is written, so a missing INF leaves no settings or registry
            // value behind.
            if (!File.Exists(inf)) { L("missing " + inf); return 2; }
            Directory.CreateDirectory(SettingsDir);
            // UTF-8 without a byte-order mark, overwritten on every install.
            File.WriteAllText(Path.Combine(SettingsDir, "vdd_settings.xml"), SettingsXml(), new UTF8Encoding(false));
            // A write under LocalMachine needs elevation; a failure is caught below and returns 1.
            using (var k = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MikeTheTech\VirtualDisplayDriver"))
                k.SetValue("VDDPATH", SettingsDir);  // where the driver looks
            L("settings written to " + SettingsDir);

            // Never create a second device when one exists.
            if (DeviceExists()) L("phone monitor device already present - updating driver");
            else {
                Guid cls = DisplayClass;                       // ref, not readonly fields
                IntPtr set = SetupDiCreateDeviceInfoList(ref cls, IntPtr.Zero);
                try {
                    // cbSize must hold the struct size before SetupAPI accepts it.
                    var d = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA)) };
                    Guid spec = DisplayClass;
                    if (!SetupDiCreateDeviceInfo(set, "Display", ref spec, null, IntPtr.Zero, 1, ref d)) throw new Exception("SetupDiCreateDeviceInfo " + Marshal.GetLastWin32Error());
                    // The hardware ID property is a multi-string: UTF-16 text ending in two nulls,
                    // with its size given in bytes.
                    byte[] hw = Encoding.Unicode.GetBytes(HwId + "\0\0");
                    if (!SetupDiSetDeviceRegistryProperty(set, ref d, 1, hw, hw.Length)) throw new Exception("SetHardwareId " + Marshal.GetLastWin32Error());
                    // 25 is DIF_REGISTERDEVICE; until it runs the device exists only in this info set.
                    // The set is destroyed in finally, on a throw too.
                    if (!SetupDiCallClassInstaller(25, set, ref d)) throw new Exception("DIF_REGISTERDEVICE " + Marshal.GetLastWin32Error());
                } finally { SetupDiDestroyDeviceInfoList(set); }
                L("root device " + HwId + " created");
            }
            bool reboot;
            // Runs for both a new and an existing device, so a rerun reinstalls the driver over
            // the present one.
            if (!UpdateDriverForPlugAndPlayDevices(IntPtr.Zero, HwId, inf, 1 /* INSTALLFLAG_FORCE */, out reboot))
                throw new Exception("driver install failed, error " + Marshal.GetLastWin32Error() + " (1223 = cancelled at the Windows prompt)");
            L("driver installed" + (reboot ? " (Windows wants a restart)" : "") + " - the phone monitor is in Settings > System > Display");
            return 0;
        } catch (Exception e) { L("ERROR " + e.Message); return 1; }
    }

    // The phone monitor's modes, all at 60 Hz.
    public static string SettingsXml() {
        // Four modes, each written as WIDTHxHEIGHT.
        string[] modes = "1480x720,2220x1080,2960x1440,1920x1080".Split(',');
        var sb = new StringBuilder("<?xml version='1.0' encoding='utf-8'?>\n<vdd_settings>\n  <monitors><count>1</count></monitors>\n  <gpu><friendlyname>default</friendlyname></gpu>\n  <global><g_refresh_rate>60</g_refresh_rate></global>\n  <resolutions>\n");
        // wh[0] is the width and wh[1] the height, so "2220x1080" gives width 2220 and height
        // 1080.
        foreach (string r in modes) { string[] wh = r.Split('x'); sb.Append("    <resolution><width>" + wh[0] + "</width><height>" + wh[1] + "</height><refresh_rate>60</refresh_rate></resolution>\n"); }
        sb.Append("  </resolutions>\n  <options><CustomEdid>false</CustomEdid><PreventSpoof>false</PreventSpoof><EdidCeaOverride>false</EdidCeaOverride><HardwareCursor>true</HardwareCursor><SDR10bit>false</SDR10bit><HDRPlus>false</HDRPlus><logging>false</logging><debuglogging>false</debuglogging></options>\n</vdd_settings>\n");
        return sb.ToString();
    }

    static bool DeviceExists() {
        // Matches case-insensitively on the driver's display text or "MttVDD" anywhere in the
        // listing.
        string devs = Cmd("pnputil.exe", "/enum-devices /class Display");
        return devs.IndexOf("Virtual Display Driver", StringComparison.OrdinalIgnoreCase) >= 0 || devs.IndexOf(HwId.Split('\\')[1], StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static void Uninstall(Action<string> L) {
        // pnputil separates entries with blank lines, so each block describes one device.
        foreach (string block in Cmd("pnputil.exe", "/enum-devices /class Display").Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            if (block.IndexOf("Virtual Display Driver", StringComparison.OrdinalIgnoreCase) >= 0) {
                // "Instance ID:" is 12 characters, so Substring(12) leaves just the ID.
                string id = block.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("Instance ID:"));
                if (id != null) { id = id.Substring(12).Trim(); L("remove device " + id + ": " + Cmd("pnputil.exe", "/remove-device \"" + id + "\"").Trim()); }
            }
        foreach (string block in Cmd("pnputil.exe", "/enum-drivers").Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            if (block.IndexOf("mttvdd.inf", StringComparison.OrdinalIgnoreCase) >= 0) {
                // "Published Name:" is 15 characters, so Substring(15) leaves the oemNN.inf name.
                string pn = block.Split('\n').Select(x => x.Trim()).FirstOrDefault(x => x.StartsWith("Published Name:"));
                if (pn != null) { pn = pn.Substring(15).Trim(); L("delete driver " + pn + ": " + Cmd("pnputil.exe", "/delete-driver " + pn + " /uninstall /force").Trim()); }
            }
        // Logged whatever pnputil answered, and also when nothing matched.
        L("phone monitor removed");
    }

    /// <summary>
    /// Standard output is read to the end before standard error, then the process gets up to 60 s
    /// to exit.
    /// </summary>
    static string Cmd(string exe, string a) {
        var p = Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true });
        string o = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd(); p.WaitForExit(60000); return o;
    }

    // --- SetupAPI / newdev.dll ---

    static readonly Guid DisplayClass = new Guid("4d36e968-e325-11ce-bfc1-08002be10318");
    /// <summary>
    /// Field order and sizes follow the native structure, since SetupAPI checks cbSize against it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct SP_DEVINFO_DATA { public int cbSize; public Guid ClassGuid; public int DevInst; public IntPtr Reserved; }
    [DllImport("setupapi.dll", SetLastError = true)] static extern IntPtr SetupDiCreateDeviceInfoList(ref Guid g, IntPtr hwnd);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiCreateDeviceInfo(IntPtr set, string name, ref Guid g, string desc, IntPtr hwnd, int flags, ref SP_DEVINFO_DATA d);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiSetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA d, int prop, byte[] buf, int size);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiCallClassInstaller(int fn, IntPtr set, ref SP_DEVINFO_DATA d);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
    [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool UpdateDriverForPlugAndPlayDevices(IntPtr hwnd, string hwid, string inf, int flags, out bool reboot);
}
}
