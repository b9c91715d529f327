/*
 * Serves designer commands over a named pipe. A background loop creates one pipe instance at a
 * time, waits for a client, then answers requests on that connection until the client goes away.
 * Each message in either direction is a 4-byte length in the machine's byte order, followed by
 * that many bytes of UTF-8 JSON. A request is decoded, passed to the dispatcher, and its response
 * is written back before the next request is read, so one connection handles one request at a
 * time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using AlveZa.Designer.McpContracts;

namespace Designer.Mcp
{
    /// <summary>
    /// Named-pipe endpoint. The pipe name is derived from the designer's own process id
    /// (<c>AlveZa.Designer.Mcp.&lt;pid&gt;</c>) and granted to the current Windows user only.
    /// The server pumps connections on a background task, so the UI thread is never blocked.
    /// </summary>
    internal sealed class DesignerMcpPipeServer
    {
        private readonly string _pipeName;
        private readonly DesignerMcpCommandDispatcher _dispatcher;
        /// <summary>
        /// Volatile because Stop runs on a different thread from the accept loop that reads the
        /// flag.
        /// </summary>
        private volatile bool _stopping;

        public DesignerMcpPipeServer(DesignerMcpCommandDispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            _pipeName = "AlveZa.Designer.Mcp." + Process.GetCurrentProcess().Id;
        }

        public void Start()
        {
            _stopping = false;
            // The returned task is not kept, so Start returns at once and the loop runs on a
            // thread-pool thread.
            Task.Run(AcceptLoopAsync);
        }

        public void Stop()
        {
            // This only sets the flag. The loop checks it before creating each new pipe, so a pipe
            // that is already waiting or serving carries on until its connection ends.
            _stopping = true;
        }

        private async Task AcceptLoopAsync()
        {
            while (!_stopping)
            {
                // Any exception from creating, waiting or handling ends that pipe instance, and
                // the loop goes round to create a fresh one.
                try
                {
                    // Disposing after each client frees the name. With a limit of one server
                    // instance, the next client can only connect after this.
                    using (var server = CreatePipe())
                    {
                        await server.WaitForConnectionAsync().ConfigureAwait(false);
                        await HandleConnectionAsync(server).ConfigureAwait(false);
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        private NamedPipeServerStream CreatePipe()
        {
            // Pipe access rules exist only on Windows; elsewhere the pipe is a socket in the
            // user's own temp folder.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            var security = new PipeSecurity();
            var owner = WindowsIdentity.GetCurrent().Owner;
            // Owner is the owner SID of the current token. If it is null, no allow rule is added.
            if (owner != null)
            {
                // Current user only.
                security.AddAccessRule(new PipeAccessRule(owner, PipeAccessRights.FullControl, AccessControlType.Allow));
            }

            return new NamedPipeServerStream(
                _pipeName,
                PipeDirection.InOut,
                maxNumberOfServerInstances: 1,
                transmissionMode: PipeTransmissionMode.Byte,
                options: PipeOptions.Asynchronous,
                inBufferSize: 0,
                outBufferSize: 0,
                pipeSecurity: security);
        }

        private async Task HandleConnectionAsync(NamedPipeServerStream server)
        {
            while (server.IsConnected)
            {
                DesignerCommandRequest request;
                try
                {
                    request = await ReadMessageAsync<DesignerCommandRequest>(server).ConfigureAwait(false);
                }
                catch (EndOfStreamException)
                {
                    // ReadExactAsync and ReadPayloadAsync throw this when a read returns 0 bytes,
                    // meaning the client disconnected.
                    break; // client disconnected
                }

                DesignerCommandResponse response;
                try
                {
                    response = _dispatcher.Execute(request);
                }
                catch (Exception ex)
                {
                    // A dispatcher failure is turned into an InternalError response carrying the
                    // full exception text, so the client gets a reply and the connection stays
                    // open.
                    response = DesignerCommandResponse.Error("InternalError", ex.ToString());
                }

                await WriteMessageAsync(server, response).ConfigureAwait(false);
            }
        }

        private static async Task<T> ReadMessageAsync<T>(Stream stream)
        {
            var lengthBuffer = new byte[4];
            await ReadExactAsync(stream, lengthBuffer, 4).ConfigureAwait(false);
            var length = BitConverter.ToInt32(lengthBuffer, 0);
            // Zero passes this check. Its payload is empty, which the JSON deserializer rejects,
            // and the exception escapes to the accept loop.
            if (length < 0)
            {
                throw new InvalidDataException("Invalid message length.");
            }

            var payload = await ReadPayloadAsync(stream, length).ConfigureAwait(false);

            return JsonSerializer.Deserialize<T>(payload);
        }

        private static async Task<byte[]> ReadPayloadAsync(Stream stream, int length)
        {
            // Grow with the bytes actually received rather than the announced length.
            var chunk = new byte[Math.Min(length, 81920)];
            using (var collected = new MemoryStream())
            {
                int remaining = length;
                while (remaining > 0)
                {
                    // Example: for an announced length of 200000, the chunk is 81920 bytes, so at
                    // least three reads are needed (81920, 81920, 36160), or more if the pipe
                    // returns less.
                    var read = await stream.ReadAsync(chunk, 0, Math.Min(chunk.Length, remaining)).ConfigureAwait(false);
                    if (read == 0)
                    {
                        throw new EndOfStreamException();
                    }

                    collected.Write(chunk, 0, read);
                    remaining -= read;
                }

                return collected.ToArray();
            }
        }

        private static async Task ReadExactAsync(Stream stream, byte[] buffer, int count)
        {
            int offset = 0;
            while (offset < count)
            {
                // A single ReadAsync may return fewer bytes than asked for, so the loop continues
                // until all count bytes are in.
                var read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                if (read == 0)
                {
                    throw new EndOfStreamException();
                }

                offset += read;
            }
        }

        private static async Task WriteMessageAsync<T>(Stream stream, T message)
        {
            var payload = JsonSerializer.SerializeToUtf8Bytes(message);
            // The prefix matches the reader, which decodes it with BitConverter.ToInt32 in the
            // same byte order.
            var prefix = BitConverter.GetBytes(payload.Length);

            await stream.WriteAsync(prefix, 0, 4).ConfigureAwait(false);
            await stream.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }
    }
}
