using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace ObbeZa
{
    /// <summary>
    /// Listens on a named pipe for messages from the core viewer. Messages are UTF-8 text, one per
    /// line ("\n" or "\r\n"; the last may lack it). Each message raises MessageReceived on the
    /// listening thread with the owner as sender. After a client leaves, the pipe waits for the next.
    /// </summary>
    public class NamedPipeServer
    {
        internal const string PipePrefix = @"\\.\pipe\";
        private const int MaxConsecutiveFailures = 10;

        private readonly object owner;

        public string PipeName { get; set; }

        public event EventHandler<string> MessageReceived;

        public NamedPipeServer(object owner)
        {
            this.owner = owner;
        }

        public void Start()
        {
            string name = ShortName(PipeName);
            Thread listener = new Thread(() => Listen(name))
            {
                IsBackground = true,
                Name = "NamedPipeServer " + name
            };
            listener.Start();
        }

        // PipeName is given as \\.\pipe\Name; the pipe classes want the bare name.
        internal static string ShortName(string pipeName)
        {
            if (string.IsNullOrEmpty(pipeName))
            {
                throw new InvalidOperationException("PipeName is not set.");
            }
            return pipeName.StartsWith(PipePrefix, StringComparison.OrdinalIgnoreCase) ? pipeName.Substring(PipePrefix.Length) : pipeName;
        }

        private void Listen(string name)
        {
            int failures = 0;
            while (failures < MaxConsecutiveFailures)
            {
                try
                {
                    using (NamedPipeServerStream pipe = new NamedPipeServerStream(name, PipeDirection.In, 1, PipeTransmissionMode.Byte))
                    {
                        pipe.WaitForConnection();
                        failures = 0;
                        using (StreamReader reader = new StreamReader(pipe, new UTF8Encoding(false)))
                        {
                            string message;
                            while ((message = reader.ReadLine()) != null)
                            {
                                Raise(message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    failures++;
                    RPCFTLog.WriteLogFile("E @ NamedPipeServer Listen " + name + " : " + ex.ToString());
                    Thread.Sleep(1000);
                }
            }
            RPCFTLog.WriteLogFile("NamedPipeServer " + name + " stopped after " + failures + " failures in a row");
        }

        private void Raise(string message)
        {
            try
            {
                EventHandler<string> handler = MessageReceived;
                if (handler != null)
                {
                    handler(owner, message);
                }
            }
            catch (Exception ex)
            {
                RPCFTLog.WriteLogFile("E @ NamedPipeServer MessageReceived : " + ex.ToString());
            }
        }
    }
}
