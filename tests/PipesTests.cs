/*
 * Sends two messages from a named-pipe client to a server and checks that each reaches the
 * MessageReceived handler separately, in order and with non-ASCII text intact. The server passes
 * the object given to its constructor as the sender. A GUID in the pipe name keeps runs apart.
 */
using System;
using System.Collections.Concurrent;
using Xunit;

namespace ObbeZa.Tests
{
    public class PipesTests
    {
        public PipesTests()
        {
            TestData.Use();
        }

        [Fact]
        public void MessagesWrittenByTheClientReachTheServerHandlerOneByOne()
        {
            string pipeName = @"\\.\pipe\obbeza-test-" + Guid.NewGuid().ToString("N");
            object owner = new object();
            var received = new BlockingCollection<Tuple<object, string>>();

            var server = new NamedPipeServer(owner) { PipeName = pipeName };
            server.MessageReceived += (sender, message) => received.Add(Tuple.Create(sender, message));
            server.Start();

            var client = new NamedPipeClient { PipeName = pipeName };
            client.WriteMessage("106|FT Closed");
            client.WriteMessage("107|Größe");

            Tuple<object, string> first, second;
            Assert.True(received.TryTake(out first, 10000));
            Assert.True(received.TryTake(out second, 10000));
            Assert.Same(owner, first.Item1);
            Assert.Equal("106|FT Closed", first.Item2);
            Assert.Equal("107|Größe", second.Item2);
        }
    }
}
