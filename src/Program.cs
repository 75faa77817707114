/*
 * Command-line entry point: the first argument and the exact argument count pick the command. The
 * exit code is 0 on success, 2 for a usage error and 1 for any exception, whose message goes to
 * standard error. printers lists each queue from PrinterScanner.ListQuick with its state, scan
 * prints PrinterScanner.Scan as JSON, and print reads the file into a PrintRequest and prints what
 * PrintEngine.Print returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace DrareVik.Client {
    public static class Program {
        const string Usage = "usage: DrareVik.Client.exe printers | scan | print PRINTER FILE pdf|raw [OPTIONS-JSON]";

        public static int Main(string[] args) {
            try {
                // Lifts the serializer's default length cap so that a large scan result or options
                // string is not rejected.
                var json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                string command = args.Length > 0 ? args[0] : "";
                if (command == "printers" && args.Length == 1) {
                    foreach (var p in PrinterScanner.ListQuick()) {
                        Console.WriteLine(p.Key + "\t" + (p.Value ? "offline" : "online"));
                    }
                } else if (command == "scan" && args.Length == 1) {
                    Console.WriteLine(json.Serialize(PrinterScanner.Scan().Select(p => p.ToJson())));
                } else if (command == "print" && (args.Length == 4 || args.Length == 5)) {
                    // With four arguments, options stay null, so the Json lookups give null and
                    // Copies falls back to 1.
                    var options = args.Length == 5 ? json.Deserialize<Dictionary<string, object>>(args[4]) : null;
                    var request = new PrintRequest {
                        Printer = args[1],
                        Title = Json.Str(options, "title"),
                        JobId = Process.GetCurrentProcess().Id.ToString(),
                        ContentType = args[3],
                        Content = File.ReadAllBytes(args[2]),
                        Copies = Json.Int(options, "copies") ?? 1,
                        OutputFile = Json.Str(options, "output"),
                        Options = options,
                    };
                    Console.WriteLine(PrintEngine.Print(request));
                } else {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
                return 0;
            } catch (Exception e) {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
