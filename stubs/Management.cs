// Stand-in for System.Management (WMI), whose Mono build throws NotImplementedException. It has just the members
// that PrinterScanner calls, and answers the Win32_Printer query from the CUPS destinations through libcups.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace System.Management {
    public class ManagementBaseObject {
        internal Dictionary<string, object> Properties = new Dictionary<string, object>();

        /// <summary>
        /// An unknown name throws KeyNotFoundException here, while System.Management throws a
        /// ManagementException.
        /// </summary>
        public object this[string name] { get { return Properties[name]; } }
    }

    public class ManagementObjectCollection : List<ManagementBaseObject>, IDisposable {
        public void Dispose() { }                        // the destinations are freed as soon as they are read
    }

    /// <summary>
    /// Get reads the CUPS destinations into a new collection each time, whereas System.Management
    /// runs the WQL text given to the constructor against WMI.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable {
        [StructLayout(LayoutKind.Sequential)]
        struct CupsDest {
            public IntPtr Name, Instance;
            public int IsDefault, NumOptions;
            public IntPtr Options;
        }

        [DllImport("libcups.so.2")]
        static extern int cupsGetDests(out IntPtr dests);

        [DllImport("libcups.so.2")]
        static extern void cupsFreeDests(int count, IntPtr dests);

        [DllImport("libcups.so.2")]
        static extern IntPtr cupsGetOption(string name, int count, IntPtr options);

        public ManagementObjectSearcher(string query) { }    // the query is always the one on Win32_Printer

        public ManagementObjectCollection Get() {
            var printers = new ManagementObjectCollection();
            IntPtr dests;
            int count = cupsGetDests(out dests);
            try {
                for (int i = 0; i < count; i++) {
                    var d = (CupsDest) Marshal.PtrToStructure(dests + i * Marshal.SizeOf(typeof(CupsDest)), typeof(CupsDest));
                    if (d.Instance != IntPtr.Zero) continue;
                    Func<string, string> option = name => Marshal.PtrToStringAnsi(cupsGetOption(name, d.NumOptions, d.Options));
                    var p = new ManagementBaseObject();
                    p.Properties["Name"] = Marshal.PtrToStringAnsi(d.Name);
                    p.Properties["PortName"] = option("device-uri");
                    p.Properties["Comment"] = option("printer-info");
                    p.Properties["DriverName"] = option("printer-make-and-model");
                    p.Properties["Default"] = d.IsDefault != 0;
                    p.Properties["WorkOffline"] = option("printer-is-accepting-jobs") == "false";
                    // printer-state 3 idle, 4 processing, 5 stopped -> PrinterStatus 3 idle, 4 printing, 7 offline
                    string state = option("printer-state");
                    p.Properties["PrinterStatus"] = state == "5" ? 7 : state == "4" ? 4 : 3;
                    printers.Add(p);
                }
            } finally {
                cupsFreeDests(count, dests);
            }
            return printers;
        }

        public void Dispose() { }
    }
}
