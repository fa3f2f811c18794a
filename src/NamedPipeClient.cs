/*
 * Start makes one background attempt to connect within two seconds, and keeps that stream only if
 * no connected pipe is already held, so a connection made first by WriteMessage wins. WriteMessage
 * holds the sync lock while it connects, writes and flushes, so messages from different threads
 * never interleave on the pipe. When no connected pipe is held, Send connects with a one-second
 * timeout. An IOException drops the pipe and tries once more, and any second failure goes to the
 * caller.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Sends messages to the core viewer's pipe: UTF-8 text, each ended with "\n", as
    /// NamedPipeServer reads them. Start connects in the background; WriteMessage connects (or
    /// reconnects once after a broken pipe) itself when there is no connection, and returns once
    /// the message is flushed.
    /// </summary>
    public class NamedPipeClient
    {
        private const int StartConnectTimeoutMs = 2000;
        private const int WriteConnectTimeoutMs = 1000;

        private readonly object sync = new object();
        private NamedPipeClientStream pipe;

        public string PipeName { get; set; }

        public void Start()
        {
            string name = NamedPipeServer.ShortName(PipeName);
            Thread connector = new Thread(() =>
            {
                try
                {
                    NamedPipeClientStream stream = Connect(name, StartConnectTimeoutMs);
                    lock (sync)
                    {
                        // WriteMessage may have connected while this thread waited; that pipe is
                        // kept and the new stream is disposed.
                        if (pipe != null && pipe.IsConnected)
                        {
                            stream.Dispose();
                        }
                        else
                        {
                            if (pipe != null)
                            {
                                pipe.Dispose();
                            }
                            pipe = stream;
                        }
                    }
                }
                catch (Exception ex)
                {
                    RPCFTLog.WriteLogFile("NamedPipeClient " + name + " not connected at start : " + ex.Message);
                }
            })
            {
                IsBackground = true,
                Name = "NamedPipeClient " + name
            };
            connector.Start();
        }

        public void WriteMessage(string message)
        {
            string name = NamedPipeServer.ShortName(PipeName);
            // The server splits on line ends, so a message that itself holds "\n" arrives there as
            // several messages.
            byte[] data = new UTF8Encoding(false).GetBytes(message + "\n");
            lock (sync)
            {
                try
                {
                    Send(name, data);
                }
                catch (IOException)
                {
                    // The other end went away after the last message: connect afresh once.
                    Drop();
                    // This retry is outside any try, so a second IOException, or a
                    // TimeoutException from the reconnect, reaches the caller.
                    Send(name, data);
                }
            }
        }

        private void Send(string name, byte[] data)
        {
            if (pipe == null || !pipe.IsConnected)
            {
                Drop();
                pipe = Connect(name, WriteConnectTimeoutMs);
            }
            pipe.Write(data, 0, data.Length);
            pipe.Flush();
        }

        private void Drop()
        {
            if (pipe != null)
            {
                pipe.Dispose();
                pipe = null;
            }
        }

        private static NamedPipeClientStream Connect(string name, int timeoutMs)
        {
            // Out matches the server's In direction, and the server accepts one client at a time.
            NamedPipeClientStream stream = new NamedPipeClientStream(".", name, PipeDirection.Out);
            try
            {
                stream.Connect(timeoutMs);
                return stream;
            }
            catch
            {
                // A stream that failed to connect is disposed here, and the exception is rethrown
                // unchanged.
                stream.Dispose();
                throw;
            }
        }
    }
}
