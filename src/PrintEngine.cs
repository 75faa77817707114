/*
 * Sends a print request to a named printer in one of two ways. Content types starting with "raw"
 * go byte for byte through the Windows spooler via the Winspool P/Invoke declarations. Everything
 * else is loaded as a PDF with Windows.Data.Pdf, rendered page by page to bitmaps and drawn
 * through a System.Drawing PrintDocument. On the PDF path, ApplySettings maps the request options
 * onto PrinterSettings, PageList turns the "pages" option into zero-based indexes, and PrintOnce
 * runs one print job per copy the driver cannot make itself. Both paths return a short summary
 * string and report failures by throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.IO;

namespace DrareVik.Client {
    public static class PrintEngine {
        /// <summary>
        /// Dispatches only on the ContentType prefix, so any other or unknown type takes the PDF
        /// path.
        /// </summary>
        public static string Print(PrintRequest r) {
            if (r.ContentType.StartsWith("raw")) {
                return PrintRaw(r);
            }
            return PrintPdf(r);
        }

        // Raw bytes straight through the spooler
        static string PrintRaw(PrintRequest r) {
            // The printer, document and buffer are each released in their own finally block,
            // innermost first, so a failing write still ends the document and closes the handle.
            IntPtr h;
            if (!Winspool.OpenPrinter(r.Printer, out h, IntPtr.Zero)) {
                throw new Exception("OpenPrinter failed (" + Marshal.GetLastWin32Error() + ") for " + r.Printer);
            }
            try {
                var di = new Winspool.DOCINFO {
                    pDocName = String.IsNullOrEmpty(r.Title) ? ("DrareVik job " + r.JobId) : r.Title,
                    pOutputFile = r.OutputFile,
                    pDataType = "RAW",
                };
                if (Winspool.StartDocPrinter(h, 1, di) == 0) {
                    throw new Exception("StartDocPrinter failed (" + Marshal.GetLastWin32Error() + ")");
                }
                try {
                    IntPtr p = Marshal.AllocHGlobal(r.Content.Length);
                    try {
                        Marshal.Copy(r.Content, 0, p, r.Content.Length);
                        // Each copy is its own spooler page carrying the whole content. With
                        // Copies at zero or below, nothing is written, but the document is still
                        // started and ended.
                        for (int i = 0; i < r.Copies; i++) {
                            Winspool.StartPagePrinter(h);
                            int written;
                            // A short write counts as a failure just like a false return, so a
                            // partial job never reports success.
                            if (!Winspool.WritePrinter(h, p, r.Content.Length, out written) || written != r.Content.Length) {
                                throw new Exception("WritePrinter failed (" + Marshal.GetLastWin32Error() + ")");
                            }
                            Winspool.EndPagePrinter(h);
                        }
                    } finally {
                        Marshal.FreeHGlobal(p);
                    }
                } finally {
                    Winspool.EndDocPrinter(h);
                }
            } finally {
                Winspool.ClosePrinter(h);
            }
            return "Sent " + r.Content.Length + " bytes x" + r.Copies + " to " + r.Printer;
        }

        // PDF: PrinterSettings + PrintDocument, pages rendered at the printer's resolution (at most 300 dpi).
        static string PrintPdf(PrintRequest r) {
            var o = r.Options ?? new Dictionary<string, object>();
            var ps = new System.Drawing.Printing.PrinterSettings();
            try {
                ps.PrinterName = r.Printer;
            } catch (NullReferenceException) { }                // Mono throws here for a printer CUPS doesn't know
            if (!ps.IsValid) {
                throw new Exception("Printer not found: " + r.Printer);
            }
            ApplySettings(ps, o, r.Copies);
            // ApplySettings has already capped ps.Copies at the driver maximum. If that cut the
            // count, the driver copy count is reset to 1 and the whole job is repeated instead.
            // Example: 5 copies with MaximumCopies 1 gives ps.Copies 1 and five jobs; with
            // MaximumCopies 99, ps.Copies is 5 and copies stays 1.
            int copies = r.Copies > ps.Copies ? r.Copies : 1;     // copies the driver can't do itself
            if (copies > 1) {
                ps.Copies = 1;
            }
            if (r.OutputFile != null) {
                ps.PrintToFile = true;
                ps.PrintFileName = r.OutputFile;
            }
            // Rendering uses the printer's X resolution capped at 300. A missing resolution, or a
            // non-positive X that carries no dpi figure, keeps 300.
            int dpi = 300;
            var res = ps.DefaultPageSettings.PrinterResolution;
            if (res != null && res.X > 0) {
                dpi = Math.Min(res.X, 300);
            }

            Windows.Data.Pdf.PdfDocument doc;
            try {
                doc = WinRt.Wait(Windows.Data.Pdf.PdfDocument.LoadFromStreamAsync(WinRt.ToStream(r.Content)));
            } catch (Exception e) {
                throw new Exception("Not a readable PDF: " + e.Message);
            }
            // The spec is checked against the real page count, so a spec naming only pages past
            // the end throws below.
            var pages = PageList(Json.Str(o, "pages"), (int) doc.PageCount);
            if (pages.Count == 0) {
                throw new Exception("No pages selected (document has " + doc.PageCount + ")");
            }
            // Fit to page is on unless the option says false. Rotation is read in degrees, and
            // only 90, 180 and 270 change anything in PrintOnce.
            bool fit = Json.Bool(o, "fit_to_page") ?? true;
            int rotate = Json.Int(o, "rotate") ?? 0;

            for (int i = 0; i < copies; i++) {
                PrintOnce(r, doc, ps, pages, dpi, fit, rotate);
            }
            // The reported count is the repeat count when jobs were repeated, otherwise the count
            // handed to the driver.
            return "Printed " + pages.Count + " page(s) x" + (copies > 1 ? copies : ps.Copies) + " to " + r.Printer;
        }

        /// <summary>
        /// Runs one PrintDocument job over the selected pages. The handlers share index, current
        /// and currentSize: QueryPageSettings renders pages[index] before each page, PrintPage
        /// draws it and advances index, and EndPrint disposes the last bitmap.
        /// </summary>
        static void PrintOnce(PrintRequest r, Windows.Data.Pdf.PdfDocument doc, System.Drawing.Printing.PrinterSettings ps,
                              List<int> pages, int dpi, bool fit, int rotate) {
            int index = 0;
            using (var printDoc = new System.Drawing.Printing.PrintDocument()) {
                printDoc.PrinterSettings = ps;
                printDoc.DocumentName = String.IsNullOrEmpty(r.Title) ? ("DrareVik job " + r.JobId) : r.Title;
                // StandardPrintController prints without the status dialog that PrintDocument uses
                // by default.
                printDoc.PrintController = new System.Drawing.Printing.StandardPrintController();
                System.Drawing.Bitmap current = null;
                System.Drawing.SizeF currentSize = System.Drawing.SizeF.Empty;
                // Replaces the current bitmap with pages[index] rendered and rotated. currentSize
                // stays in DIPs and is swapped for 90 or 270, so orientation and 100% sizing
                // follow the rotated page.
                Action load = () => {
                    if (current != null) current.Dispose();
                    using (var page = doc.GetPage((uint) pages[index])) {
                        var size = page.Size;                                    // DIPs (1/96 inch)
                        currentSize = new System.Drawing.SizeF((float) size.Width, (float) size.Height);
                        // render at the printer's resolution
                        var ro = new Windows.Data.Pdf.PdfPageRenderOptions();
                        // Pixel size is inches times dpi. Example: a US Letter page of 816x1056
                        // DIPs at 300 dpi becomes 2550x3300 pixels. Max keeps a degenerate page at
                        // one pixel or more.
                        ro.DestinationWidth = (uint) Math.Max(1, size.Width / 96.0 * dpi);
                        ro.DestinationHeight = (uint) Math.Max(1, size.Height / 96.0 * dpi);
                        using (var ms = new Windows.Storage.Streams.InMemoryRandomAccessStream()) {
                            WinRt.Wait(page.RenderToStreamAsync(ms, ro));
                            current = new System.Drawing.Bitmap(new MemoryStream(WinRt.ToBytes(ms)));
                        }
                    }
                    if (rotate == 90) current.RotateFlip(System.Drawing.RotateFlipType.Rotate90FlipNone);
                    else if (rotate == 180) current.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
                    else if (rotate == 270) current.RotateFlip(System.Drawing.RotateFlipType.Rotate270FlipNone);
                    if (rotate == 90 || rotate == 270) {
                        currentSize = new System.Drawing.SizeF(currentSize.Height, currentSize.Width);
                    }
                };
                printDoc.QueryPageSettings += (s, e) => {
                    load();
                    // Orientation is set per page from the rotated size, so a mixed document
                    // switches page by page.
                    e.PageSettings.Landscape = currentSize.Width > currentSize.Height;
                };
                printDoc.PrintPage += (s, e) => {
                    if (current == null) load();
                    var g = e.Graphics;
                    // Page bounds are in hundredths of an inch, while the graphics origin sits at
                    // the printable corner, hence the hard margins subtracted below.
                    var bounds = e.PageBounds;
                    float hardX = e.PageSettings.HardMarginX, hardY = e.PageSettings.HardMarginY;
                    float drawW, drawH;
                    if (fit) {                                                   // keep aspect ratio, centred
                        // The scale maps bitmap pixels to page units. Example: a 2550x3300 bitmap
                        // on 850x1100 bounds gives a scale of 1/3 and fills the page exactly.
                        float scale = Math.Min(bounds.Width / (float) current.Width, bounds.Height / (float) current.Height);
                        drawW = current.Width * scale;
                        drawH = current.Height * scale;
                    } else {                                                     // 100%, clipped at the margins
                        // DIPs divided by 96 give inches, and times 100 gives page units, so 816
                        // DIPs become 850, the true printed width.
                        drawW = currentSize.Width / 96f * 100f;
                        drawH = currentSize.Height / 96f * 100f;
                    }
                    float x = (bounds.Width - drawW) / 2f - hardX;
                    // Both modes centre horizontally. Fit mode also centres vertically, while 100%
                    // mode starts at the physical top edge.
                    float y = fit ? (bounds.Height - drawH) / 2f - hardY : -hardY;
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(current, x, y, drawW, drawH);
                    index++;
                    // The bitmap is dropped only when more pages follow, so the next load renders
                    // the new index. The last bitmap is left for EndPrint.
                    e.HasMorePages = index < pages.Count;
                    if (e.HasMorePages) {
                        current.Dispose();
                        current = null;
                    }
                };
                printDoc.EndPrint += (s, e) => {
                    if (current != null) { current.Dispose(); current = null; }
                };
                printDoc.Print();
            }
        }

        /// <summary>
        /// Absent options leave driver defaults, while an unknown paper or bin name throws.
        /// </summary>
        static void ApplySettings(System.Drawing.Printing.PrinterSettings ps, Dictionary<string, object> o, int copies) {
            // Copies are capped by the driver maximum, taken as at least 1. Example: 10 requested
            // with MaximumCopies 5 gives 5, and PrintPdf compares this with the request to decide
            // on repeating jobs.
            ps.Copies = (short) Math.Min(copies, Math.Max(1, ps.MaximumCopies));
            var collate = Json.Bool(o, "collate");
            if (collate != null) ps.Collate = collate.Value;
            string duplex = Json.Str(o, "duplex");
            if (duplex == "long-edge") ps.Duplex = System.Drawing.Printing.Duplex.Vertical;
            else if (duplex == "short-edge") ps.Duplex = System.Drawing.Printing.Duplex.Horizontal;
            else if (duplex == "one-sided") ps.Duplex = System.Drawing.Printing.Duplex.Simplex;
            var color = Json.Bool(o, "color");
            // Colour is requested only when the printer reports colour support, while false always
            // turns it off.
            if (color != null) ps.DefaultPageSettings.Color = color.Value && ps.SupportsColor;
            string paper = Json.Str(o, "paper");
            if (paper != null) {
                // Names match case-insensitively against the driver's own list, and the first
                // match wins.
                var p = ps.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
                         .FirstOrDefault(x => String.Equals(x.PaperName, paper, StringComparison.OrdinalIgnoreCase));
                if (p == null) throw new Exception("Paper not supported by printer: " + paper);
                ps.DefaultPageSettings.PaperSize = p;
            }
            string bin = Json.Str(o, "bin");
            if (bin != null) {
                var src = ps.PaperSources.Cast<System.Drawing.Printing.PaperSource>()
                            .FirstOrDefault(x => String.Equals(x.SourceName, bin, StringComparison.OrdinalIgnoreCase));
                if (src == null) throw new Exception("Bin not supported by printer: " + bin);
                ps.DefaultPageSettings.PaperSource = src;
            }
            string dpi = Json.Str(o, "dpi");
            if (dpi != null) {
                int x, y;
                // Accepts "600" or "600x300", where a single number means equal X and Y. A value
                // that fails to parse or has no exact match among the printer's resolutions is
                // ignored without error.
                var parts = dpi.ToLowerInvariant().Split('x');
                if (int.TryParse(parts[0], out x)) {
                    if (parts.Length < 2 || !int.TryParse(parts[1], out y)) y = x;
                    var res = ps.PrinterResolutions.Cast<System.Drawing.Printing.PrinterResolution>()
                                .FirstOrDefault(p => p.X == x && p.Y == y);
                    if (res != null) ps.DefaultPageSettings.PrinterResolution = res;
                }
            }
        }

        // "1-3,8,10-" -> zero-based page indexes; an open end means "to the last page"
        public static List<int> PageList(string spec, int count) {
            // Spec numbers are 1-based. Numbers outside 1..count are dropped, order and duplicates
            // are kept, and a reversed range such as "5-3" adds nothing. Example with count 12:
            // "1-3,8,10-" gives 0,1,2,7,9,10,11.
            var result = new List<int>();
            if (String.IsNullOrWhiteSpace(spec)) {
                for (int i = 0; i < count; i++) result.Add(i);
                return result;
            }
            foreach (var rawPart in spec.Split(',')) {
                string part = rawPart.Trim();
                if (part.Length == 0) continue;
                int from, to;
                int dash = part.IndexOf('-');
                if (dash < 0) {
                    int n;
                    // NumberStyles.None rejects signs and inner spaces, so a lone page must be
                    // plain digits; anything else throws with the whole spec.
                    if (!Int32.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out n)) {
                        throw new Exception("Invalid pages: " + spec);
                    }
                    from = to = n;
                } else {
                    var a = part.Substring(0, dash).Trim();
                    var b = part.Substring(dash + 1).Trim();
                    // An empty side opens the range: "-4" starts at page 1 and "10-" ends at
                    // count, so a bare "-" selects every page.
                    from = a.Length == 0 ? 1 : Int32.Parse(a, CultureInfo.InvariantCulture);
                    to = b.Length == 0 ? count : Int32.Parse(b, CultureInfo.InvariantCulture);
                }
                for (int p = from; p <= to; p++) {
                    if (p >= 1 && p <= count) result.Add(p - 1);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// P/Invoke declarations for the Windows spooler. The DC_ constants are capability selectors
    /// passed to DeviceCapabilities.
    /// </summary>
    internal static class Winspool {
        public const short DC_PAPERSIZE = 3, DC_MINEXTENT = 4, DC_MAXEXTENT = 5, DC_DUPLEX = 7, DC_BINNAMES = 12,
            DC_ENUMRESOLUTIONS = 13, DC_PAPERNAMES = 16, DC_COPIES = 18, DC_COLLATE = 22,
            DC_PRINTRATE = 26, DC_PRINTRATEUNIT = 27, DC_COLORDEVICE = 32, DC_NUP = 33, DC_MEDIATYPENAMES = 34;

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int DeviceCapabilities(string device, string port, short capability, IntPtr output, IntPtr devMode);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool ClosePrinter(IntPtr handle);

        /// <summary>
        /// Level 1 makes the spooler read di as the three-string DOC_INFO_1 layout declared below.
        /// A return of 0 means failure.
        /// </summary>
        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int StartDocPrinter(IntPtr handle, int level, [In] DOCINFO di);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        public static extern bool WritePrinter(IntPtr handle, IntPtr bytes, int count, out int written);

        /// <summary>
        /// Declared as a class so it marshals by reference. Because the layout is sequential, the
        /// field order must match the native structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOCINFO {
            [MarshalAs(UnmanagedType.LPWStr)] public string pDocName;
            [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile;
            [MarshalAs(UnmanagedType.LPWStr)] public string pDataType;
        }
    }
}
