using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveVik
{
    /// <summary>
    /// The named pipe a running game talks to (the game gets "/pn PipeName"). One client at a time: the
    /// server waits for it to connect, answers its requests one by one until it disconnects, and then
    /// waits for the next connection, until it is disposed.
    ///
    /// Protocol: UTF-8 text, one JSON object per line in each direction. A request carries "Type", the
    /// name of a PipePacketRequest class (e.g. {"Type":"LoginRequest","AppId":"123","Permissions":"email"}),
    /// and that class's fields; each request gets one answer line, the PipePacketResponse with its own
    /// "Type" (e.g. {"Type":"LoginResponse","Cancelled":false,"Error":null,"UserId":...}). A line that
    /// cannot be read as a request is answered with a PipePacketResponse carrying the Error.
    /// </summary>
    public abstract class NamedPipeServer : IDisposable
    {
        private const string TypeField = "Type";

        // A SYSTEM_MANDATORY_LABEL_ACE for low integrity (S-1-16-4096) with NO_WRITE_UP, alone in a SACL.
        private const int SE_KERNEL_OBJECT = 6;
        private const int LABEL_SECURITY_INFORMATION = 0x10;
        private static readonly byte[] LowIntegrityLabelSacl =
        {
            2, 0, 28, 0, 1, 0, 0, 0,             // ACL: revision 2, size 28, one ACE
            0x11, 0, 20, 0,                      // ACE header: SYSTEM_MANDATORY_LABEL_ACE_TYPE, size 20
            1, 0, 0, 0,                          // mask: SYSTEM_MANDATORY_LABEL_NO_WRITE_UP
            1, 1, 0, 0, 0, 0, 0, 16, 0, 0x10, 0, 0, // SID S-1-16-4096 (low mandatory level)
        };

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int SetSecurityInfo(IntPtr handle, int objectType, int securityInfo, IntPtr owner, IntPtr group, IntPtr dacl, byte[] sacl);

        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false);

        private readonly object sync = new object();
        private NamedPipeServerStream pipe;
        private volatile bool disposed;

        public string PipeName { get; }

        protected NamedPipeServer()
        {
            PipeName = "alvevik_" + Guid.NewGuid().ToString("N");
            // The pipe exists as soon as its name is known, so a game started right away can connect.
            pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.None);
        }

        /// <summary>
        /// Serves until Dispose (or until the pipe fails). With lowIntegrity the pipe is labelled so that
        /// a game running at low integrity may write to it.
        /// </summary>
        public void RunServer(bool lowIntegrity)
        {
            NamedPipeServerStream stream;
            lock (sync)
            {
                stream = pipe;
            }
            if (stream == null)
            {
                return;
            }

            try
            {
                if (lowIntegrity)
                {
                    AllowLowIntegrityClients(stream);
                }

                while (!disposed)
                {
                    stream.WaitForConnection();
                    try
                    {
                        Serve(stream);
                    }
                    catch (IOException e)
                    {
                        // The game went away in the middle of a request.
                        if (!disposed)
                        {
                            SingletonBase<LoggingManager>.Instance.LogException(e);
                        }
                    }

                    if (!disposed)
                    {
                        stream.Disconnect();
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // Dispose closed the pipe under a blocked wait or read.
                if (!disposed)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }
            }
            finally
            {
                Dispose();
            }
        }

        /// <summary>
        /// Closes the pipe, which also ends a RunServer blocked in a wait or a read (CancelSynchronousIo
        /// cannot reach such a read everywhere).
        /// </summary>
        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                pipe?.Dispose();
                pipe = null;
            }
        }

        /// <summary>Answers one request; runs on the server's thread.</summary>
        protected abstract PipePacketResponse HandleRequest(PipePacketRequest request);

        private void Serve(Stream stream)
        {
            var reader = new StreamReader(stream, Utf8, false, 4096, true);
            var writer = new StreamWriter(stream, Utf8, 4096, true) { NewLine = "\n" };
            string line;
            while (!disposed && (line = reader.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }

                var response = Answer(line);
                var packet = JObject.FromObject(response);
                packet.AddFirst(new JProperty(TypeField, response.GetType().Name));
                writer.WriteLine(packet.ToString(Formatting.None));
                writer.Flush();
            }
        }

        private PipePacketResponse Answer(string line)
        {
            PipePacketRequest request;
            try
            {
                var packet = JObject.Parse(line);
                var typeName = packet.Value<string>(TypeField);
                var type = typeName == null ? null : typeof(PipePacketRequest).Assembly.GetType(typeof(PipePacketRequest).Namespace + "." + typeName);
                if (type == null || !type.IsSubclassOf(typeof(PipePacketRequest)))
                {
                    return new PipePacketResponse { Error = "Unknown request type: " + typeName };
                }
                packet.Remove(TypeField);
                request = (PipePacketRequest)packet.ToObject(type);
            }
            catch (JsonException e)
            {
                return new PipePacketResponse { Error = "Malformed request: " + e.Message };
            }

            try
            {
                return HandleRequest(request);
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return new PipePacketResponse { Error = e.Message };
            }
        }

        private static void AllowLowIntegrityClients(NamedPipeServerStream stream)
        {
            IntPtr handle;
            try
            {
                handle = stream.SafePipeHandle.DangerousGetHandle();
            }
            catch (InvalidOperationException)
            {
                // Pipes that get their handle only on connection (Mono's, which are Unix sockets without
                // integrity levels) have nothing to label.
                return;
            }

            int error = SetSecurityInfo(handle, SE_KERNEL_OBJECT, LABEL_SECURITY_INFORMATION, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, LowIntegrityLabelSacl);
            if (error != 0)
            {
                SingletonBase<LoggingManager>.Instance.LogException(new System.ComponentModel.Win32Exception(error));
            }
        }
    }
}
