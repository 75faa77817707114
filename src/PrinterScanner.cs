/*
 * Builds the printer list the client reports. Installed printer names come from PrinterSettings
 * and are joined case-insensitively with a single WMI Win32_Printer query for port, description,
 * default and offline state. When WMI fails or lacks a printer, those fields fall back to
 * defaults. Scan also queries each driver through DeviceCapabilities: WithBuffer asks for an entry
 * count, allocates unmanaged memory, fetches the entries and frees the memory, while Strings,
 * Ints, Resolutions and Papers decode it. ListQuick skips the capability queries.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace DrareVik.Client {
    public class PrinterInfo {
        public string Name;
        public string Description;
        public string Port;
        public string State;        // "online" | "offline"
        public bool IsDefault;
        public Dictionary<string, object> Capabilities;

        /// <summary>
        /// Port is kept on the object but left out of this map.
        /// </summary>
        public Dictionary<string, object> ToJson() {
            return new Dictionary<string, object> {
                { "name", Name }, { "description", Description }, { "default", IsDefault },
                { "state", State }, { "capabilities", Capabilities },
            };
        }
    }

    public static class PrinterScanner {
        static Dictionary<string, ManagementBaseObject> Wmi() {
            // Keyed case-insensitively to match installed printer names, so a duplicate name keeps
            // the last object.
            var map = new Dictionary<string, ManagementBaseObject>(StringComparer.OrdinalIgnoreCase);
            try {
                using (var s = new ManagementObjectSearcher(
                    "SELECT Name, PortName, Comment, DriverName, Default, WorkOffline, PrinterStatus FROM Win32_Printer")) {
                    using (var found = s.Get()) {
                        foreach (ManagementBaseObject o in found) map[(string) o["Name"]] = o;
                    }
                }
            } catch (Exception) { }
            return map;                     // WMI may be unavailable: degrade, don't die
        }

        static bool IsOffline(ManagementBaseObject w) {
            // A printer with no WMI data counts as online. Otherwise it is offline when
            // WorkOffline is true or PrinterStatus equals 7.
            return w != null && ((w["WorkOffline"] is bool && (bool) w["WorkOffline"])
                || (w["PrinterStatus"] != null && Convert.ToInt32(w["PrinterStatus"]) == 7));
        }

        public static List<KeyValuePair<string, bool>> ListQuick() {     // fast poll: name + offline
            var wmi = Wmi();
            var result = new List<KeyValuePair<string, bool>>();
            foreach (string name in PrinterSettings.InstalledPrinters) {
                ManagementBaseObject w;
                wmi.TryGetValue(name, out w);
                result.Add(new KeyValuePair<string, bool>(name, IsOffline(w)));
            }
            return result;
        }

        public static List<PrinterInfo> Scan() {
            var wmi = Wmi();
            string defaultName = null;
            try {
                // Used only as the fallback for the default flag. A new PrinterSettings starts on
                // the default printer, and a failure leaves null, so no name matches.
                defaultName = new PrinterSettings().PrinterName;
            } catch { }
            var list = new List<PrinterInfo>();
            foreach (string name in PrinterSettings.InstalledPrinters) {
                ManagementBaseObject w;
                wmi.TryGetValue(name, out w);
                var info = new PrinterInfo { Name = name };
                info.Port = w != null ? (w["PortName"] as string ?? "") : "";
                string desc = w == null ? null : w["Comment"] as string;
                string driver = w == null ? null : w["DriverName"] as string;
                // The description prefers the WMI comment, then the driver name, then the printer
                // name.
                info.Description = String.IsNullOrEmpty(desc) ? (driver ?? name) : desc;
                info.IsDefault = w != null && w["Default"] is bool ? (bool) w["Default"]
                    : String.Equals(name, defaultName, StringComparison.OrdinalIgnoreCase);
                info.State = IsOffline(w) ? "offline" : "online";
                // Capabilities use the WMI port, which is empty when WMI has no entry.
                info.Capabilities = Capabilities(name, info.Port);
                list.Add(info);
            }
            return list;
        }

        static Dictionary<string, object> Capabilities(string name, string port) {
            var caps = new Dictionary<string, object>();
            // Bin names come in 24-character slots and media names in 64-character slots, and
            // empty names are dropped.
            caps["bins"] = Strings(name, port, Winspool.DC_BINNAMES, 24).Where(s => s.Length > 0).ToList();
            caps["collate"] = Scalar(name, port, Winspool.DC_COLLATE) == 1;
            caps["color"] = Scalar(name, port, Winspool.DC_COLORDEVICE) == 1;
            caps["copies"] = Math.Max(1, Scalar(name, port, Winspool.DC_COPIES));
            caps["duplex"] = Scalar(name, port, Winspool.DC_DUPLEX) == 1;
            caps["dpis"] = Resolutions(name, port);
            caps["medias"] = Strings(name, port, Winspool.DC_MEDIATYPENAMES, 64).Where(s => s.Length > 0).ToList();
            caps["nup"] = Ints(name, port, Winspool.DC_NUP);
            caps["papers"] = Papers(name, port);
            int min = Scalar(name, port, Winspool.DC_MINEXTENT), max = Scalar(name, port, Winspool.DC_MAXEXTENT);
            if (min > 0 && max > 0) {
                // Each extent packs two 16-bit values, low word first and high word second.
                // Example: 0x012C00C8 gives [200, 300].
                caps["extent"] = new[] { new[] { min & 0xffff, min >> 16 & 0xffff },
                                         new[] { max & 0xffff, max >> 16 & 0xffff } };
                // Custom sizes are reported when the maximum first dimension exceeds the minimum.
                caps["supports_custom_paper_size"] = (max & 0xffff) > (min & 0xffff);
            } else {
                caps["extent"] = new int[0][];
                caps["supports_custom_paper_size"] = false;
            }
            int rate = Scalar(name, port, Winspool.DC_PRINTRATE), unit = Scalar(name, port, Winspool.DC_PRINTRATEUNIT);
            var units = new Dictionary<int, string> { { 1, "ppm" }, { 2, "cps" }, { 3, "lpm" }, { 4, "ipm" } };
            // The print rate is null unless the rate is positive and the unit is one of the four
            // mapped codes.
            caps["printrate"] = rate > 0 && units.ContainsKey(unit)
                ? new Dictionary<string, object> { { "unit", units[unit] }, { "rate", rate } } : null;
            return caps;
        }

        // DeviceCapabilities without an output buffer: returns the value, or the number of entries.
        static int Scalar(string name, string port, short cap) {
            try {
                // Any exception from the call yields -1, which callers treat as no data.
                return Winspool.DeviceCapabilities(name, port, cap, IntPtr.Zero, IntPtr.Zero);
            } catch (Exception) {
                return -1;                  // unsupported
            }
        }

        // read whatever the spooler wrote into an unmanaged scratch buffer, then always free it
        static T WithBuffer<T>(string name, string port, short cap, int bytesPerItem,
                               Func<IntPtr, int, T> read, T empty) {
            // The first call, without a buffer, returns the entry count. Counts of zero or below,
            // or above 4096, return the empty value without allocating.
            int n = Scalar(name, port, cap);
            if (n <= 0 || n > 4096) return empty;
            IntPtr buf = Marshal.AllocHGlobal(n * bytesPerItem);
            try {
                int got = Winspool.DeviceCapabilities(name, port, cap, buf, IntPtr.Zero);
                if (got <= 0) return empty;
                // Reading at most n entries keeps the decoder inside the buffer even if the second
                // call reports more.
                return read(buf, Math.Min(got, n));
            } finally {
                Marshal.FreeHGlobal(buf);
            }
        }

        static List<string> Strings(string name, string port, short cap, int chars) {
            return WithBuffer(name, port, cap, chars * 2, (buf, n) => {
                var list = new List<string>();
                for (int i = 0; i < n; i++) {
                    // Each entry is a fixed slot of chars UTF-16 units at 2 bytes each, so with 24
                    // characters entry i starts at byte i*48. The text is cut at the first NUL.
                    string s = Marshal.PtrToStringUni(new IntPtr(buf.ToInt64() + i * chars * 2), chars);
                    int nul = s.IndexOf('\0');
                    if (nul >= 0) s = s.Substring(0, nul);
                    list.Add(s);
                }
                return list;
            }, new List<string>());
        }

        static List<int> Ints(string name, string port, short cap) {
            return WithBuffer(name, port, cap, 4, (buf, n) => {
                var list = new List<int>();
                for (int i = 0; i < n; i++) list.Add(Marshal.ReadInt32(buf, i * 4));
                return list;
            }, new List<int>());
        }

        static List<string> Resolutions(string name, string port) {
            return WithBuffer(name, port, Winspool.DC_ENUMRESOLUTIONS, 8, (buf, n) => {
                var list = new List<string>();
                for (int i = 0; i < n; i++) {
                    // Each entry is two 4-byte integers, X then Y. Non-positive pairs are skipped,
                    // and repeats such as two "600x600" collapse to one.
                    int x = Marshal.ReadInt32(buf, i * 8), y = Marshal.ReadInt32(buf, i * 8 + 4);
                    if (x > 0 && y > 0) list.Add(x + "x" + y);
                }
                return list.Distinct().ToList();
            }, new List<string>());
        }

        static Dictionary<string, object> Papers(string name, string port) {
            var names = Strings(name, port, Winspool.DC_PAPERNAMES, 64);
            var sizes = WithBuffer(name, port, Winspool.DC_PAPERSIZE, 8, (buf, n) => {
                var list = new List<int[]>();           // POINT is {x, y} in tenths of a millimetre
                for (int i = 0; i < n; i++) list.Add(new[] { Marshal.ReadInt32(buf, i * 8), Marshal.ReadInt32(buf, i * 8 + 4) });
                return list;
            }, new List<int[]>());
            var result = new Dictionary<string, object>();
            // Names and sizes pair up by index, up to the shorter list. Empty names are skipped,
            // and a repeated name keeps its first size.
            for (int i = 0; i < Math.Min(names.Count, sizes.Count); i++) {
                if (names[i].Length > 0 && !result.ContainsKey(names[i])) result[names[i]] = sizes[i];
            }
            return result;
        }
    }
}
