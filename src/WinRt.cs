/*
 * Lets the synchronous client wait on Windows Runtime calls and move bytes into and out of an
 * IRandomAccessStream.
 */
using System;
using System.IO;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace DrareVik.Client {
    // blocking bridges to the Windows Runtime
    public static class WinRt {
        public static T Wait<T>(IAsyncOperation<T> op) {
            // GetResult rethrows the operation's own exception rather than an AggregateException,
            // so callers see its message.
            return op.AsTask().GetAwaiter().GetResult();
        }

        public static void Wait(IAsyncAction op) {
            op.AsTask().GetAwaiter().GetResult();
        }

        public static IRandomAccessStream ToStream(byte[] bytes) {
            return new MemoryStream(bytes).AsRandomAccessStream();
        }

        public static byte[] ToBytes(IRandomAccessStream s) {
            using (var m = new MemoryStream()) {
                var from = s.AsStream();
                // Rewinds first, since a stream that was just written to is left at its end and
                // would copy nothing.
                from.Position = 0;
                from.CopyTo(m);
                return m.ToArray();
            }
        }
    }
}
