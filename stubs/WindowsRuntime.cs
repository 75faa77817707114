// Stand-in for the Windows Runtime PDF renderer (Windows.Data.Pdf, Windows.Storage.Streams, Windows.Foundation),
// which exists only on Windows. It has just the members that PrintEngine and WinRt call, and hands on to
// poppler-utils: pdfinfo for the page count and sizes, pdftoppm for a PNG of a page.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Foundation {
    public interface IAsyncOperation<TResult> { }
    public interface IAsyncAction { }

    public struct Size {
        public double Width, Height;
    }

    class AsyncWork<T> : IAsyncOperation<T>, IAsyncAction {
        public Task<T> Task;
    }
}

namespace Windows.Storage.Streams {
    public interface IRandomAccessStream { }

    public class InMemoryRandomAccessStream : IRandomAccessStream, IDisposable {
        internal Stream Data = new MemoryStream();

        public void Dispose() { Data.Dispose(); }
    }
}

namespace System {
    public static class WindowsRuntimeSystemExtensions {
        /// <summary>
        /// The cast only succeeds for operations made by this stub, whereas the Windows Runtime
        /// AsTask accepts any IAsyncOperation.
        /// </summary>
        public static Task<T> AsTask<T>(this IAsyncOperation<T> op) {
            return ((AsyncWork<T>) op).Task;
        }

        /// <summary>
        /// Every action must be an AsyncWork&lt;bool&gt;, as RenderToStreamAsync makes them; any
        /// other action fails the cast, unlike the Windows Runtime AsTask.
        /// </summary>
        public static Task AsTask(this IAsyncAction op) {
            return ((AsyncWork<bool>) op).Task;
        }
    }
}

namespace System.IO {
    public static class WindowsRuntimeStreamExtensions {
        public static IRandomAccessStream AsRandomAccessStream(this Stream s) {
            return new InMemoryRandomAccessStream { Data = s };
        }

        /// <summary>
        /// Only a stream made by this stub unwraps; the real AsStream adapts any
        /// IRandomAccessStream.
        /// </summary>
        public static Stream AsStream(this IRandomAccessStream s) {
            return ((InMemoryRandomAccessStream) s).Data;
        }
    }
}

namespace Windows.Data.Pdf {
    public class PdfDocument {
        byte[] pdf;
        List<Size> sizes = new List<Size>();

        public uint PageCount { get { return (uint) sizes.Count; } }

        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream input) {
            return new AsyncWork<PdfDocument> { Task = Task.Run(() => {
                var data = new MemoryStream();
                input.AsStream().CopyTo(data);
                var doc = new PdfDocument { pdf = data.ToArray() };
                string info = Encoding.UTF8.GetString(Poppler.Run("pdfinfo", "-f 1 -l 2147483647 -", doc.pdf).ToArray());
                foreach (Match m in Regex.Matches(info, @"Page +\d+ size: +([\d.]+) x ([\d.]+) pts.*\n.*rot: +(\d+)")) {
                    double w = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72;
                    double h = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72;
                    bool turned = m.Groups[3].Value == "90" || m.Groups[3].Value == "270";
                    doc.sizes.Add(new Size { Width = turned ? h : w, Height = turned ? w : h });
                }
                return doc;
            }) };
        }

        public PdfPage GetPage(uint index) {
            return new PdfPage { doc = pdf, number = index + 1, Size = sizes[(int) index] };
        }
    }

    public class PdfPage : IDisposable {
        internal byte[] doc;
        internal uint number;

        public Size Size { get; internal set; }

        public IAsyncAction RenderToStreamAsync(IRandomAccessStream output, PdfPageRenderOptions options) {
            return new AsyncWork<bool> { Task = Task.Run(() => {
                var png = Poppler.Run("pdftoppm", String.Format("-png -f {0} -l {0} -scale-to-x {1} -scale-to-y {2} -",
                                                               number, options.DestinationWidth, options.DestinationHeight), doc);
                png.WriteTo(output.AsStream());
                return true;
            }) };
        }

        public void Dispose() { }
    }

    public class PdfPageRenderOptions {
        public uint DestinationWidth { get; set; }

        public uint DestinationHeight { get; set; }
    }

    static class Poppler {
        // runs a poppler-utils tool on the PDF given on its standard input; its standard output, or its error
        public static MemoryStream Run(string tool, string args, byte[] input) {
            var start = new ProcessStartInfo(tool, args) {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            using (var p = Process.Start(start)) {
                var error = p.StandardError.ReadToEndAsync();
                var feed = Task.Run(() => { using (var s = p.StandardInput.BaseStream) s.Write(input, 0, input.Length); });
                var output = new MemoryStream();
                p.StandardOutput.BaseStream.CopyTo(output);
                p.WaitForExit();
                try { feed.Wait(); } catch (AggregateException) { }   // a tool may stop reading early
                if (p.ExitCode != 0) throw new Exception(error.Result.Trim().Replace(Environment.NewLine, "; "));
                output.Position = 0;
                return output;
            }
        }
    }
}
