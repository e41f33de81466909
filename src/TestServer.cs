/*
 * Runs a loopback HTTP/1.1 server on an OS-chosen port, with one background thread accepting
 * connections and queuing each to the thread pool. Each connection is handled as exactly one
 * request: headers are read, the path prefix selects a canned response, the response is written
 * with "Connection: close", and the client is disposed. Test code calls Start before reading Port
 * or BaseUrl, then reads the counters the handlers update, such as RangeRequests and LastReferer.
 * Dispose sets the stop flag and stops the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace LiteGet
{
    // A tiny loopback HTTP server used by the headless self-test. It serves a known small
    // file and a patterned 200,000-byte file over HTTP/1.1, and it honours byte ranges.
    // This lets the segmented-download engine, resume and retries be exercised without
    // mocking anything.
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Size of /big.bin, served whole as a plain 200 response, so its body is exactly this many
        /// bytes of the i % 251 pattern.
        /// </summary>
        public const long BigSize = 200000L;

        // /range.bin is a small, fully ranged file for the multi-connection test. The
        // (index + offset) % 251 pattern is identical whether a segment is fetched with a
        // Range header or all at once.
        public const long RangeSize = 50000L;
        /// <summary>
        /// Created on port 0, so the OS picks a free port; the real port is known only after Start.
        /// </summary>
        private readonly TcpListener _listener;
        private Thread _thread;
        /// <summary>
        /// Volatile because Dispose writes it on the caller's thread while Loop reads it on the
        /// accept thread.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Counts every /flaky.bin request for the server's lifetime, so only the very first one
        /// fails.
        /// </summary>
        private int _flaky;
        private int _rangeRequests;
        /// <summary>
        /// Written by pool threads without a lock, so the last request to finish header parsing
        /// wins; requests without a Referer leave the previous value in place.
        /// </summary>
        private string _lastReferer = string.Empty;

        public TestServer() { _listener = new TcpListener(IPAddress.Loopback, 0); }

        public int Port { get; private set; }
        public string BaseUrl { get { return "http://127.0.0.1:" + Port + "/"; } }

        // Observed by the multi-connection test: range requests actually served, and the Referer of
        // the most recent request (to confirm we send one -- many hosts hot-link-protect their CDN).
        public int RangeRequests { get { return _rangeRequests; } }
        public string LastReferer { get { return _lastReferer; } }

        public void Start()
        {
            _listener.Start();
            // Must run after _listener.Start(), because the endpoint holds the assigned port only
            // once the socket is bound.
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _stop = false;
            _thread = new Thread(Loop);
            _thread.IsBackground = true;
            _thread.Start();
        }

        private void Loop()
        {
            while (!_stop)
            {
                try
                {
                    // Blocks until a client connects; Dispose's _listener.Stop() makes this throw,
                    // which is how the loop is woken.
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(Handle, client);
                }
                catch
                {
                    // An exception after Dispose ends the loop; otherwise the loop waits briefly
                    // and keeps accepting.
                    if (_stop) break;
                    Thread.Sleep(20);
                }
            }
        }

        private void Handle(object state)
        {
            TcpClient client = state as TcpClient;
            if (client == null) return;
            try
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    // Null means the client closed before sending a byte, so nothing is answered.
                    string head = ReadHeaders(stream);
                    if (head == null) return;

                    // Splitting on '\n' leaves a trailing '\r' on each line, which the Trim calls
                    // below remove.
                    string[] lines = head.Split('\n');
                    string first = lines.Length > 0 ? lines[0].Trim() : string.Empty;
                    string[] reqParts = first.Split(' ');
                    if (reqParts.Length < 2) return;
                    string path = reqParts[1];

                    // Stays -1 when there is no usable Range header; a start of 0 or -1 both lead
                    // to a full 200 response below.
                    long rangeStart = -1;
                    foreach (string l in lines)
                    {
                        string t = l.Trim();
                        // Substring(8) skips the eight characters of "Referer:"; the Range
                        // handling below likewise skips six for "Range:" and six for "bytes=".
                        if (t.StartsWith("Referer:", StringComparison.OrdinalIgnoreCase)) _lastReferer = t.Substring(8).Trim();
                        if (!t.StartsWith("Range:", StringComparison.OrdinalIgnoreCase)) continue;
                        string r = t.Substring(6).Trim();
                        if (!r.StartsWith("bytes=", StringComparison.OrdinalIgnoreCase)) continue;
                        string spec = r.Substring(6);
                        int dash = spec.IndexOf('-');
                        // Only the start of "bytes=start-end" is read and any end is ignored; a
                        // suffix form like "bytes=-500" yields 0, i.e. the whole file. A
                        // non-numeric start makes TryParse leave 0.
                        if (dash > 0) { long.TryParse(spec.Substring(0, dash), out rangeStart); }
                        else if (dash == 0) { rangeStart = 0; }
                    }

                    // Matching is by prefix, so query strings or longer names such as "/big.bin?x"
                    // hit the same branch.
                    if (path.StartsWith("/small.txt"))
                    {
                        byte[] body = Encoding.UTF8.GetBytes("hello liteget 小文件");
                        Write(stream, "200 OK", "text/plain; charset=utf-8", body, -1, -1, -1);
                    }
                    else if (path.StartsWith("/big.bin"))
                    {
                        byte[] body = Bytes(BigSize);
                        Write(stream, "200 OK", "application/octet-stream", body, -1, -1, -1);
                    }
                    else if (path.StartsWith("/slow.bin"))
                    {
                        // Streamed in delayed chunks, so the transfer is still in flight for a while.
                        WriteSlow(stream);
                    }
                    else if (path.StartsWith("/html.jpg"))
                    {
                        // A Cloudflare-style "are you a human?" page: served as an image URL but
                        // sending HTML instead.
                        byte[] body = Encoding.UTF8.GetBytes(
                            "<!DOCTYPE html><html><head><title>Just a moment...</title></head>" +
                            "<body>checking your browser</body></html>");
                        Write(stream, "200 OK", "text/html; charset=utf-8", body, -1, -1, -1);
                    }
                    else if (path.StartsWith("/named"))
                    {
                        // Serves a filename that only the server knows -- the URL has none.
                        // URL-encoded, including characters outside Latin-1.
                        byte[] body = Encoding.UTF8.GetBytes("%PDF-1.4 fake content for the disposition test");
                        // EscapeDataString percent-encodes the name's UTF-8 bytes, so the header
                        // stays ASCII as Write's Encoding.ASCII requires; extraHeaders must carry
                        // its own CRLF.
                        string dispo = "Content-Disposition: attachment; filename=\"" + Uri.EscapeDataString("季度报告.pdf") + "\"\r\n";
                        Write(stream, "200 OK", "application/pdf", body, -1, -1, -1, dispo);
                    }
                    else if (path.StartsWith("/range.bin"))
                    {
                        long total = RangeSize;
                        // Only a positive start counts as a range request, so "bytes=0-" is
                        // answered 200 and not counted.
                        if (rangeStart > 0)
                        {
                            Interlocked.Increment(ref _rangeRequests);
                            // Always serves from rangeStart to the end. Example: start 30000 gives
                            // 20000 bytes, values (30000 + i) % 251, and "Content-Range: bytes
                            // 30000-49999/50000".
                            long len = total - rangeStart;
                            byte[] body = Slice(0, (int)len, (int)rangeStart);
                            Write(stream, "206 Partial Content", "application/octet-stream", body,
                                  rangeStart, total - 1, total);
                        }
                        else
                        {
                            byte[] body = Slice(0, (int)total, 0);
                            Write(stream, "200 OK", "application/octet-stream", body, -1, -1, -1);
                        }
                    }
                    else if (path.StartsWith("/flaky.bin"))
                    {
                        // Fails once, then succeeds -- exercises the retry path.
                        if (Interlocked.Increment(ref _flaky) == 1)
                        {
                            // A 500 with a body lets the client see a failed status on an
                            // otherwise complete response.
                            byte[] err = Encoding.UTF8.GetBytes("temporary failure");
                            Write(stream, "500 Internal Server Error", "text/plain", err, -1, -1, -1);
                        }
                        else
                        {
                            byte[] body = Encoding.UTF8.GetBytes("recovered on retry");
                            Write(stream, "200 OK", "text/plain", body, -1, -1, -1);
                        }
                    }
                    else
                    {
                        // Unknown paths get 404, and Write still advertises Accept-Ranges on it.
                        byte[] err = Encoding.UTF8.GetBytes("not found");
                        Write(stream, "404 Not Found", "text/plain", err, -1, -1, -1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Convenience overload with no extra headers.
        /// </summary>
        private static void Write(Stream stream, string status, string contentType, byte[] body,
                                  long rangeStart, long rangeEnd, long rangeTotal)
        {
            Write(stream, status, contentType, body, rangeStart, rangeEnd, rangeTotal, null);
        }

        private static void Write(Stream stream, string status, string contentType, byte[] body,
                                  long rangeStart, long rangeEnd, long rangeTotal, string extraHeaders)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 ").Append(status).Append("\r\n");
            sb.Append("Content-Type: ").Append(contentType).Append("\r\n");
            // Content-Length is the exact body length; with "Connection: close" the client can
            // also detect the end when the socket closes.
            sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
            if (rangeStart >= 0)
            {
                sb.Append("Content-Range: bytes ").Append(rangeStart).Append("-").Append(rangeEnd)
                  .Append("/").Append(rangeTotal).Append("\r\n");
            }
            // Sent on every response, including 200, 404 and 500.
            sb.Append("Accept-Ranges: bytes\r\n");
            if (extraHeaders != null) sb.Append(extraHeaders);
            // The blank line ends the header block; the body follows immediately in the next
            // write.
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }

        /// <summary>
        /// 24 chunks of 50,000 bytes make exactly 1,200,000 bytes, matching the Content-Length, and
        /// the pauses add about 24 × 60 ms = 1.44 s.
        /// </summary>
        public const long SlowSize = 1200000L;
        public const int SlowChunks = 24;
        public const int SlowChunkBytes = 50000;
        public const int SlowChunkDelayMs = 60;

        /// <summary>
        /// Sends the headers first, then flushes each chunk and sleeps, so the client sees the
        /// download progress in steps instead of all at once.
        /// </summary>
        private static void WriteSlow(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("HTTP/1.1 200 OK\r\n");
            sb.Append("Content-Type: application/octet-stream\r\n");
            sb.Append("Content-Length: ").Append(SlowSize).Append("\r\n");
            sb.Append("Accept-Ranges: bytes\r\n");
            sb.Append("Connection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(sb.ToString());
            stream.Write(head, 0, head.Length);
            // Each chunk restarts the pattern at index 0, so this body is the 50,000-byte pattern
            // repeated and not one continuous i % 251 run.
            byte[] chunk = Bytes(SlowChunkBytes);
            for (int i = 0; i < SlowChunks; i++)
            {
                stream.Write(chunk, 0, chunk.Length);
                stream.Flush();
                Thread.Sleep(SlowChunkDelayMs);
            }
        }

        /// <summary>
        /// Byte i is i % 251, e.g. bytes 250, 251, 252 hold 250, 0, 1.
        /// </summary>
        private static byte[] Bytes(long size)
        {
            byte[] b = new byte[size];
            for (int i = 0; i < b.Length; i++) b[i] = (byte)(i % 251);
            return b;
        }

        /// <summary>
        /// Byte i holds (offset + i) % 251, so a slice matches the same positions of a whole-file
        /// Bytes array; the from argument is not used.
        /// </summary>
        private static byte[] Slice(int from, int count, int offset)
        {
            byte[] b = new byte[count];
            for (int i = 0; i < count; i++) b[i] = (byte)((offset + i) % 251);
            return b;
        }

        /// <summary>
        /// Reads one byte at a time so nothing past the header block is consumed from the stream.
        /// </summary>
        private static string ReadHeaders(Stream stream)
        {
            StringBuilder sb = new StringBuilder();
            byte[] one = new byte[1];
            int guard = 0;
            // Caps header reading at 20000 bytes; if the cap is hit or the peer closes first, the
            // partial text is returned instead.
            while (guard++ < 20000)
            {
                int n = stream.Read(one, 0, 1);
                if (n <= 0) break;
                // Each byte becomes one char (0–255), so non-ASCII header bytes are kept
                // byte-for-byte and not UTF-8 decoded.
                sb.Append((char)one[0]);
                if (sb.Length >= 4 && sb[sb.Length - 4] == '\r' && sb[sb.Length - 3] == '\n' &&
                    sb[sb.Length - 2] == '\r' && sb[sb.Length - 1] == '\n')
                    return sb.ToString();
            }
            // Null only when nothing at all was read.
            return sb.Length > 0 ? sb.ToString() : null;
        }

        /// <summary>
        /// The accept thread is not joined; it is a background thread, and the Stop call makes its
        /// blocked accept throw so it exits.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            // Errors from stopping are swallowed, so calling Dispose more than once does not
            // throw.
            try { _listener.Stop(); } catch { }
        }
    }
}
