// Platform layer: the .NET APIs that net48 lacks and the code calls, in their smallest same-behaviour form.
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets init accessors and records compile against net48.
    /// </summary>
    internal static class IsExternalInit { }
}

namespace System.Windows.Forms
{
    internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
}

namespace System.Net.Http
{
    internal sealed class SocketsHttpConnectionContext
    {
        internal SocketsHttpConnectionContext(DnsEndPoint dnsEndPoint, HttpRequestMessage initialRequestMessage)
        {
            DnsEndPoint = dnsEndPoint;
            InitialRequestMessage = initialRequestMessage;
        }

        public DnsEndPoint DnsEndPoint { get; }
        public HttpRequestMessage InitialRequestMessage { get; }
    }

    /// <summary>
    /// Without a ConnectCallback every request goes to an HttpClientHandler. With one, each request
    /// gets its own connection from the callback and is sent as HTTP/1.1 with Connection: close; the
    /// response body is the rest of that stream (Content-Length or end of stream, no chunked decoding).
    /// PooledConnectionLifetime has no net48 equivalent and is ignored.
    /// </summary>
    internal sealed class SocketsHttpHandler : HttpMessageHandler
    {
        private HttpMessageInvoker? inner;

        public bool UseProxy { get; set; } = true;
        public TimeSpan PooledConnectionLifetime { get; set; } = Timeout.InfiniteTimeSpan;
        public Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>>? ConnectCallback { get; set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            if (ConnectCallback is null)
            {
                // net48's HttpClientHandler allows 2 connections per server by default; .NET's handler has no limit.
                var invoker = LazyInitializer.EnsureInitialized(ref inner, () =>
                    new HttpMessageInvoker(new HttpClientHandler { UseProxy = UseProxy, MaxConnectionsPerServer = int.MaxValue }, true));
                return invoker!.SendAsync(request, cancellationToken);
            }
            return SendOverCallbackAsync(ConnectCallback, request, cancellationToken);
        }

        protected override void Dispose(bool disposing)
        {
            // inner exists only once a request has gone through the path without a callback.
            if (disposing) inner?.Dispose();
            base.Dispose(disposing);
        }

        private static async Task<HttpResponseMessage> SendOverCallbackAsync(
            Func<SocketsHttpConnectionContext, CancellationToken, ValueTask<Stream>> connect, HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var uri = request.RequestUri ?? throw new InvalidOperationException("request_uri_missing");
            // The whole body is buffered so its Content-Length can be written ahead of it.
            var body = request.Content is null ? null : await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            Stream stream;
            // Connect failures other than cancellation become HttpRequestException, the type
            // HttpClient callers catch.
            try { stream = await connect(new SocketsHttpConnectionContext(new DnsEndPoint(uri.IdnHost, uri.Port), request), cancellationToken).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { throw new HttpRequestException(ex.Message, ex); }
            try
            {
                // Cancellation disposes the stream to unblock a pending read or write. The
                // registration ends when the headers are parsed, so later body reads depend only
                // on the token passed to them.
                using (cancellationToken.Register(stream.Dispose))
                {
                    try
                    {
                        var head = new StringBuilder();
                        head.Append(request.Method.Method).Append(' ').Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
                        head.Append("Host: ").Append(request.Headers.Host ?? (uri.IsDefaultPort ? uri.IdnHost : uri.IdnHost + ":" + uri.Port)).Append("\r\n");
                        head.Append("Connection: close\r\n");
                        var headers = request.Headers.AsEnumerable();
                        if (request.Content is not null) headers = headers.Concat(request.Content.Headers);
                        foreach (var header in headers)
                        {
                            // These are written by this method itself or not supported: Host and
                            // Connection are fixed above, the length is computed from the buffered
                            // body, and neither chunked encoding nor 100-continue is done.
                            if (header.Key is "Host" or "Connection" or "Content-Length" or "Transfer-Encoding" or "Expect") continue;
                            head.Append(header.Key).Append(": ").Append(string.Join(", ", header.Value)).Append("\r\n");
                        }
                        // Any content, even empty, sends a Content-Length; a zero-length body
                        // sends "Content-Length: 0" and no body bytes.
                        if (body is not null) head.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                        head.Append("\r\n");
                        var headBytes = Encoding.UTF8.GetBytes(head.ToString());
                        await stream.WriteAsync(headBytes, 0, headBytes.Length, cancellationToken).ConfigureAwait(false);
                        if (body is { Length: > 0 }) await stream.WriteAsync(body, 0, body.Length, cancellationToken).ConfigureAwait(false);
                        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

                        // The buffer starts at 8 KiB and doubles while the headers are incomplete:
                        // 8, 16, ... 256 KiB. A full 256 KiB buffer with no blank line throws.
                        // Bytes read past the headers stay in the buffer and are served first as
                        // the body.
                        var buffer = new byte[8192];
                        int filled = 0, headerEnd;
                        while ((headerEnd = HeaderEnd(buffer, filled)) < 0)
                        {
                            if (filled == buffer.Length)
                            {
                                if (buffer.Length >= 256 * 1024) throw new HttpRequestException("The response headers are too large.");
                                Array.Resize(ref buffer, buffer.Length * 2);
                            }
                            var read = await stream.ReadAsync(buffer, filled, buffer.Length - filled, cancellationToken).ConfigureAwait(false);
                            if (read == 0) throw new HttpRequestException("The server closed the connection before sending the response headers.");
                            filled += read;
                        }
                        // headerEnd - 4 drops the closing "\r\n\r\n", so the split gives no
                        // trailing empty lines.
                        var lines = Encoding.UTF8.GetString(buffer, 0, headerEnd - 4).Split(new[] { "\r\n" }, StringSplitOptions.None);
                        // At most 3 parts, so the reason phrase keeps its spaces: "HTTP/1.1 404
                        // Not Found" gives "HTTP/1.1", "404", "Not Found".
                        var status = lines[0].Split(new[] { ' ' }, 3);
                        if (status.Length < 2 || !status[0].StartsWith("HTTP/", StringComparison.Ordinal) || !int.TryParse(status[1], out var code))
                            throw new HttpRequestException("The server returned an invalid status line.");
                        var response = new HttpResponseMessage((HttpStatusCode)code)
                        {
                            ReasonPhrase = status.Length > 2 ? status[2] : "",
                            RequestMessage = request,
                            Version = status[0] == "HTTP/1.0" ? new Version(1, 0) : new Version(1, 1),
                        };
                        long length = -1;
                        var contentHeaders = new List<KeyValuePair<string, string>>();
                        foreach (var line in lines.Skip(1))
                        {
                            var colon = line.IndexOf(':');
                            if (colon <= 0) continue;
                            var name = line.Substring(0, colon).Trim();
                            var value = line.Substring(colon + 1).Trim();
                            // The last Content-Length line wins. An unparsable value leaves length
                            // at 0, TryParse's failure value, so the body reads as empty.
                            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)) long.TryParse(value, out length);
                            // Headers that the response header collection rejects, such as
                            // Content-Type, are kept for the content instead.
                            if (!response.Headers.TryAddWithoutValidation(name, value)) contentHeaders.Add(new(name, value));
                        }
                        // 1xx, 204 and 304 responses, and any response to HEAD, carry no body
                        // whatever their headers say.
                        if (code is 204 or 304 || code < 200 || request.Method == HttpMethod.Head) length = 0;
                        // From here the ResponseStream owns the connection; disposing the content
                        // closes it.
                        var content = new StreamContent(new ResponseStream(stream, buffer, headerEnd, filled, length));
                        foreach (var header in contentHeaders) content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                        response.Content = content;
                        return response;
                    }
                    catch (Exception ex) when (cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
                    {
                        throw new OperationCanceledException("The request was canceled.", ex, cancellationToken);
                    }
                    catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
                    {
                        throw new HttpRequestException(ex.Message, ex);
                    }
                }
            }
            catch
            {
                // Runs only on failure; on success the stream belongs to the returned response.
                stream.Dispose();
                throw;
            }
        }

        private static int HeaderEnd(byte[] buffer, int count)
        {
            // Returns the count of header bytes including the terminator, or -1. For "HTTP/1.1 200
            // OK\r\n\r\n" (19 bytes) the match ends at i = 18, so 19 is returned.
            for (var i = 3; i < count; i++)
                if (buffer[i] == '\n' && buffer[i - 1] == '\r' && buffer[i - 2] == '\n' && buffer[i - 3] == '\r') return i + 1;
            return -1;
        }

        /// <summary>The bytes read past the headers, then the connection, up to Content-Length when it is known.</summary>
        private sealed class ResponseStream(Stream inner, byte[] buffer, int offset, int count, long remaining) : Stream
        {
            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() { }
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();
            public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

            public override int Read(byte[] destination, int destinationOffset, int size) =>
                ReadAsync(destination, destinationOffset, size, CancellationToken.None).GetAwaiter().GetResult();

            public override async Task<int> ReadAsync(byte[] destination, int destinationOffset, int size, CancellationToken cancellationToken)
            {
                if (remaining == 0 || size == 0) return 0;
                if (remaining > 0 && size > remaining) size = (int)remaining;
                int read;
                // Buffered bytes left over from the header read are returned before the connection
                // is read again.
                if (offset < count)
                {
                    read = Math.Min(size, count - offset);
                    Buffer.BlockCopy(buffer, offset, destination, destinationOffset, read);
                    offset += read;
                }
                else read = await inner.ReadAsync(destination, destinationOffset, size, cancellationToken).ConfigureAwait(false);
                if (remaining > 0) remaining -= read;
                return read;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing) inner.Dispose();
                base.Dispose(disposing);
            }
        }
    }
}

internal static class PlatformStaticExtensions
{
    /// <summary>
    /// Decided by the separator character, so on Mono under Linux this is false.
    /// </summary>
    private static bool WindowsPaths => Path.DirectorySeparatorChar == '\\';

    extension(Path)
    {
        public static bool IsPathFullyQualified(string path)
        {
            // On non-Windows separators, only a leading '/' counts as fully qualified.
            if (!WindowsPaths) return path.StartsWith("/", StringComparison.Ordinal);
            if (path.Length < 2) return false;
            // "\\server", "//server" and "\\?\" paths are qualified; a single leading separator
            // ("\foo") is relative to the current drive and is not.
            if (path[0] is '\\' or '/') return path[1] is '?' or '\\' or '/';
            // A drive letter followed by a separator is required: "C:\x" is qualified, "C:x" is
            // not.
            return path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' && ((uint)((path[0] | 0x20) - 'a') <= 25);
        }

        public static string GetRelativePath(string relativeTo, string path)
        {
            var comparison = WindowsPaths ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            relativeTo = Path.GetFullPath(relativeTo);
            path = Path.GetFullPath(path);
            // Paths on different roots (other drives) have no relative form, so the full path is
            // returned.
            if (!string.Equals(Path.GetPathRoot(relativeTo), Path.GetPathRoot(path), comparison)) return path;
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var from = relativeTo.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var to = path.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            var common = 0;
            while (common < from.Length && common < to.Length && string.Equals(from[common], to[common], comparison)) common++;
            // Example: from "C:\a\b" to "C:\a\c\d" the shared segments are "C:" and "a", giving
            // "..\c\d"; identical paths give ".".
            var relative = string.Join(Path.DirectorySeparatorChar.ToString(), Enumerable.Repeat("..", from.Length - common).Concat(to.Skip(common)));
            return relative.Length == 0 ? "." : relative;
        }
    }

    extension(File)
    {
        public static void Move(string sourceFileName, string destFileName, bool overwrite)
        {
            // File.Replace needs an existing destination, so it is used only when overwriting; no
            // backup is kept and metadata errors are ignored.
            if (overwrite && File.Exists(destFileName)) File.Replace(sourceFileName, destFileName, null, true);
            else File.Move(sourceFileName, destFileName);
        }

        public static async Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory, 81920, cancellationToken).ConfigureAwait(false);
            return memory.ToArray();
        }

        public static async Task WriteAllBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken = default)
        {
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, useAsync: true);
            await file.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }

        public static async Task WriteAllTextAsync(string path, string? contents, Encoding encoding, CancellationToken cancellationToken = default)
        {
            var preamble = encoding.GetPreamble();
            var bytes = encoding.GetBytes(contents ?? "");
            using var file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, useAsync: true);
            // The preamble (for example the UTF-8 BOM of an encoding built to emit one) precedes
            // the text; an encoding with an empty preamble writes none.
            if (preamble.Length > 0) await file.WriteAsync(preamble, 0, preamble.Length, cancellationToken).ConfigureAwait(false);
            await file.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
        }
    }

    extension(Convert)
    {
        // BitConverter gives "0A-FF" for {0x0A, 0xFF}; dropping the dashes leaves uppercase
        // "0AFF".
        public static string ToHexString(byte[] inArray) => BitConverter.ToString(inArray).Replace("-", "");
    }

    extension(SHA256)
    {
        public static byte[] HashData(byte[] source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }

        public static byte[] HashData(Stream source)
        {
            using var sha = SHA256.Create();
            return sha.ComputeHash(source);
        }

        public static async Task<byte[]> HashDataAsync(Stream source, CancellationToken cancellationToken = default)
        {
            using var sha = SHA256.Create();
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                sha.TransformBlock(buffer, 0, read, null, 0);
            // The final call with zero bytes completes the hash; Hash is only available after it.
            sha.TransformFinalBlock(buffer, 0, 0);
            return sha.Hash!;
        }
    }

    extension(RandomNumberGenerator)
    {
        public static byte[] GetBytes(int count)
        {
            var bytes = new byte[count];
            using var random = RandomNumberGenerator.Create();
            random.GetBytes(bytes);
            return bytes;
        }
    }

    extension(Math)
    {
        // Throws when min exceeds max instead of picking a bound.
        public static int Clamp(int value, int min, int max) =>
            min > max ? throw new ArgumentException($"'{min}' cannot be greater than {max}.") : value < min ? min : value > max ? max : value;

        public static double Clamp(double value, double min, double max) =>
            min > max ? throw new ArgumentException($"'{min}' cannot be greater than {max}.") : value < min ? min : value > max ? max : value;
    }

    extension(char)
    {
        // OR-ing 0x20 maps 'A'..'Z' onto 'a'..'z', and the unsigned compare checks both bounds at
        // once: 'G' gives 6, while '@' gives -1, which wraps to a large value.
        public static bool IsAsciiLetterOrDigit(char c) => (uint)((c | 0x20) - 'a') <= 25 || (uint)(c - '0') <= 9;
    }

    extension(Environment)
    {
        // Under Mono the main module is the mono binary itself, so the entry assembly comes first.
        public static string? ProcessPath
        {
            get
            {
                var location = System.Reflection.Assembly.GetEntryAssembly()?.Location;
                if (!string.IsNullOrEmpty(location)) return location;
                using var process = Process.GetCurrentProcess();
                return process.MainModule?.FileName;
            }
        }

        public static int ProcessId
        {
            get
            {
                using var process = Process.GetCurrentProcess();
                return process.Id;
            }
        }
    }

    extension(ThreadPool)
    {
        // net48 has no count of queued work items; the value only appears in a trace line.
        public static long PendingWorkItemCount => -1;
    }

    extension(Application)
    {
        // DPI awareness on net48 comes from app.manifest/app.config; Mono has none.
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }

    extension(ZipFileExtensions)
    {
        public static void ExtractToDirectory(ZipArchive source, string destinationDirectoryName, bool overwriteFiles)
        {
            // The root is given a trailing separator so the prefix test below cannot accept a
            // sibling: for root "C:\out\", "C:\out2\f" does not match.
            var root = Directory.CreateDirectory(destinationDirectoryName).FullName;
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)) root += Path.DirectorySeparatorChar;
            var comparison = WindowsPaths ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var entry in source.Entries)
            {
                // GetFullPath resolves ".." segments, so an entry such as "../x" lands outside the
                // root and is refused.
                var target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                if (!target.StartsWith(root, comparison))
                    throw new IOException("Extracting Zip entry would have resulted in a file outside the specified destination directory.");
                // Entry names ending in a separator have no file name and are created as
                // directories.
                if (Path.GetFileName(target).Length == 0)
                {
                    Directory.CreateDirectory(target);
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwriteFiles);
            }
        }
    }
}

internal static class PlatformInstanceExtensions
{
    public static int IndexOfAnyExcept(this ReadOnlySpan<char> span, ReadOnlySpan<char> values)
    {
        // Returns -1 for an empty span or when every character is in values.
        for (var i = 0; i < span.Length; i++)
            if (values.IndexOf(span[i]) < 0) return i;
        return -1;
    }

    public static string[] Split(this string value, char separator, int count) => value.Split(new[] { separator }, count);
    public static string[] Split(this string value, char separator, StringSplitOptions options) => value.Split(new[] { separator }, options);
    /// <summary>
    /// An empty string never starts or ends with the character.
    /// </summary>
    public static bool StartsWith(this string value, char c) => value.Length > 0 && value[0] == c;
    public static bool EndsWith(this string value, char c) => value.Length > 0 && value[value.Length - 1] == c;

    public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, out TValue value) where TKey : notnull
    {
        if (dictionary.TryGetValue(key, out value!)) return dictionary.Remove(key);
        // A missing key gives false with value set to default.
        value = default!;
        return false;
    }

    public static Task WriteAsync(this Stream stream, ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // Memory that is not backed by an array is copied into one first, because the Stream
        // overloads take arrays.
        if (!MemoryMarshal.TryGetArray(buffer, out var segment)) segment = new ArraySegment<byte>(buffer.ToArray());
        return stream is NetworkStream
            ? CancelByDisposeAsync(stream, () => stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken), cancellationToken)
            : stream.WriteAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken);
    }

    public static async Task<int> ReadAsync(this Stream stream, Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // For memory not backed by an array, the read goes into a temporary array and only the
        // bytes actually read are copied back.
        var copy = !MemoryMarshal.TryGetArray<byte>(buffer, out var segment);
        if (copy) segment = new ArraySegment<byte>(new byte[buffer.Length]);
        var read = 0;
        if (stream is NetworkStream)
            await CancelByDisposeAsync(stream, async () => read = await stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
        else
            read = await stream.ReadAsync(segment.Array!, segment.Offset, segment.Count, cancellationToken).ConfigureAwait(false);
        if (copy) segment.AsSpan(0, read).CopyTo(buffer.Span);
        return read;
    }

    // Mono's NetworkStream ignores the token once an operation is pending, so cancellation closes the stream.
    private static async Task CancelByDisposeAsync(Stream stream, Func<Task> operation, CancellationToken cancellationToken)
    {
        // Register runs its callback at once on a token that is already cancelled, which would
        // dispose the stream before the operation starts; throwing first avoids that.
        cancellationToken.ThrowIfCancellationRequested();
        using (cancellationToken.Register(stream.Dispose))
        {
            try { await operation().ConfigureAwait(false); }
            catch (Exception ex) when (cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
            {
                throw new OperationCanceledException("The operation was canceled.", ex, cancellationToken);
            }
        }
    }

    public static Task CopyToAsync(this Stream source, Stream destination, CancellationToken cancellationToken) =>
        source.CopyToAsync(destination, 81920, cancellationToken);

    /// <summary>
    /// The wait is abandoned on cancellation, but the read started on the content keeps running.
    /// </summary>
    public static Task<string> ReadAsStringAsync(this HttpContent content, CancellationToken cancellationToken) =>
        content.ReadAsStringAsync().WaitAsync(Timeout.InfiniteTimeSpan, cancellationToken);

    public static Task<Stream> ReadAsStreamAsync(this HttpContent content, CancellationToken cancellationToken) =>
        content.ReadAsStreamAsync().WaitAsync(Timeout.InfiniteTimeSpan, cancellationToken);

    // The token closes the body stream, so a body that stalls after its headers is cut off.
    public static async Task CopyToAsync(this HttpContent content, Stream stream, CancellationToken cancellationToken)
    {
        var source = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await CancelByDisposeAsync(source, () => source.CopyToAsync(stream, 81920, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> WaitAsync<T>(this Task<T> task, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!task.IsCompleted)
        {
            using var delayCancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The linked delay ends when the token fires or the timeout passes; the token is
            // checked first so cancellation wins over TimeoutException.
            if (await Task.WhenAny(task, Task.Delay(timeout, delayCancel.Token)).ConfigureAwait(false) != task)
            {
                cancellationToken.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            // Stops the pending delay once the task has won.
            delayCancel.Cancel();
        }
        return await task.ConfigureAwait(false);
    }

    public static Task ConnectAsync(this TcpClient client, string host, int port, CancellationToken cancellationToken) =>
        ConnectOrCancelAsync(client.Close, () => client.ConnectAsync(host, port), cancellationToken);

    public static Task ConnectAsync(this TcpClient client, IPAddress address, int port, CancellationToken cancellationToken) =>
        ConnectOrCancelAsync(client.Close, () => client.ConnectAsync(address, port), cancellationToken);

    public static Task ConnectAsync(this Socket socket, EndPoint remoteEP, CancellationToken cancellationToken) =>
        ConnectOrCancelAsync(socket.Close, () => remoteEP is DnsEndPoint dns
            ? Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, dns.Host, dns.Port, null)
            : Task.Factory.FromAsync(socket.BeginConnect, socket.EndConnect, remoteEP, null), cancellationToken);

    private static async Task ConnectOrCancelAsync(Action close, Func<Task> connect, CancellationToken cancellationToken)
    {
        // Checked before Register for the same reason: an already-cancelled token would close the
        // client at registration time.
        cancellationToken.ThrowIfCancellationRequested();
        using (cancellationToken.Register(close))
        {
            try { await connect().ConfigureAwait(false); }
            catch (Exception ex) when (cancellationToken.IsCancellationRequested && ex is not OperationCanceledException)
            {
                throw new OperationCanceledException("The operation was canceled.", ex, cancellationToken);
            }
        }
    }

    public static void Kill(this Process process, bool entireProcessTree)
    {
        if (!entireProcessTree)
        {
            process.Kill();
            return;
        }
        // On Windows, taskkill /T /F ends the whole tree; the parent is killed directly only if it
        // is still running afterwards.
        if (Path.DirectorySeparatorChar == '\\')
        {
            using var taskkill = Process.Start(new ProcessStartInfo("taskkill", $"/T /F /PID {process.Id}") { UseShellExecute = false, CreateNoWindow = true });
            taskkill?.WaitForExit();
            if (!process.HasExited) process.Kill();
            return;
        }
        KillChildren(process.Id);
        process.Kill();
    }

    // Children are found by the parent pid in /proc/<pid>/stat and killed depth-first before the parent.
    private static void KillChildren(int parentId)
    {
        foreach (var directory in Directory.EnumerateDirectories("/proc"))
        {
            if (!int.TryParse(Path.GetFileName(directory), out var pid)) continue;
            try
            {
                var stat = File.ReadAllText(Path.Combine(directory, "stat"));
                // The command name in /proc/<pid>/stat sits in parentheses and may itself hold
                // spaces or ')', so fields are taken after the last ')' plus ") "; fields[0] is
                // the state and fields[1] the parent pid.
                var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                if (fields.Length < 2 || fields[1] != parentId.ToString()) continue;
                // Grandchildren go first because once a parent dies its children are reparented
                // and their stat no longer names it, so they could not be found afterwards.
                KillChildren(pid);
                using var child = Process.GetProcessById(pid);
                child.Kill();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // The process exited during the walk.
            }
        }
    }

    public static async Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default)
    {
        // Continuations run asynchronously so the thread raising Exited does not run the awaiting
        // code inline.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler handler = (_, _) => exited.TrySetResult(true);
        // The handler is attached before HasExited is read, so an exit that happens between the
        // two still completes the task.
        process.EnableRaisingEvents = true;
        process.Exited += handler;
        try
        {
            if (process.HasExited) return;
            using (cancellationToken.Register(() => exited.TrySetCanceled(cancellationToken)))
                await exited.Task.ConfigureAwait(false);
        }
        finally
        {
            process.Exited -= handler;
        }
    }
}
