// Part of the replacement for the commercial Rebex library: the copy loop of its FTP and SFTP
// transfers, with progress after each block and a check for an abort.
using System;
using System.IO;

namespace Rebex.Net
{
    internal static class StreamCopy
    {
        // Copies length bytes (all where negative); abortError gives the exception that stops it, if any.
        public static long Copy(Stream source, Stream target, long length, Action<long> progress, Func<Exception> abortError)
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (length < 0 || total < length)
            {
                var count = source.Read(buffer, 0, (int)(length < 0 ? buffer.Length : Math.Min(buffer.Length, length - total)));
                if (count == 0)
                {
                    break;
                }

                target.Write(buffer, 0, count);
                total += count;
                progress(total);
                var error = abortError();
                if (error != null)
                {
                    throw error;
                }
            }

            return total;
        }
    }
}
