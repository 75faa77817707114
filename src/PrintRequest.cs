using System.Collections.Generic;

namespace DrareVik.Client {
    public class PrintRequest {
        public string Printer;
        public string Title;
        public string JobId;
        public string ContentType;  // "pdf" | "raw"
        public byte[] Content;
        public int Copies = 1;
        public string OutputFile;   // print to this file instead of the printer
        public Dictionary<string, object> Options;
    }
}
