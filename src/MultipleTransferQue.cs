using System;
using System.Collections.Generic;
using System.Threading;

namespace ObbeZa
{
    /// <summary>
    /// The transfers asked for and not yet started. EnqueMessage queues a request and wakes the
    /// reader (ReadTransferMessages) through multipletransfermsgssemaphore; a request that found
    /// no free channel goes to the wait queue (AddMessage), whose reader (ReadTransferWaitMessages)
    /// is woken by ReleaseMessage when a transfer ends and frees a channel.
    /// Generic over the message so that it stands without the window's models.
    /// </summary>
    public class TransferMessageQueue<T> where T : class
    {
        private readonly List<T> messages = new List<T>();
        private readonly List<T> waitMessages = new List<T>();
        private readonly Func<T, int> transferIndexOf;

        public readonly Semaphore multipletransfermsgssemaphore = new Semaphore(0, int.MaxValue);
        public readonly Semaphore multipletransfermsgswaitsemaphore = new Semaphore(0, int.MaxValue);

        public TransferMessageQueue(Func<T, int> transferIndexOf)
        {
            this.transferIndexOf = transferIndexOf;
        }

        public void EnqueMessage(T message)
        {
            lock (messages)
            {
                messages.Add(message);
            }
            multipletransfermsgssemaphore.Release();
        }

        public T DequeMessage()
        {
            return Take(messages);
        }

        public bool IsQueContainsMsgs()
        {
            lock (messages)
            {
                return messages.Count > 0;
            }
        }

        public void AddMessage(T message)
        {
            lock (waitMessages)
            {
                waitMessages.Add(message);
            }
        }

        public T DequeWaitMessage()
        {
            return Take(waitMessages);
        }

        public bool IsWaitQueContainsMsgs()
        {
            lock (waitMessages)
            {
                return waitMessages.Count > 0;
            }
        }

        /// <summary>Wakes the wait reader for one waiting request, if there is one.</summary>
        public void ReleaseMessage()
        {
            if (IsWaitQueContainsMsgs())
                multipletransfermsgswaitsemaphore.Release();
        }

        /// <summary>Drops a cancelled transfer's request from both queues.</summary>
        public void RemoveMessage(int transferIndex)
        {
            lock (messages)
            {
                messages.RemoveAll(x => transferIndexOf(x) == transferIndex);
            }
            lock (waitMessages)
            {
                waitMessages.RemoveAll(x => transferIndexOf(x) == transferIndex);
            }
        }

        private static T Take(List<T> queue)
        {
            lock (queue)
            {
                if (queue.Count == 0)
                    return null;
                T first = queue[0];
                queue.RemoveAt(0);
                return first;
            }
        }
    }

    public sealed class MultipleTransferQue : TransferMessageQueue<MultipleSelectedJson>
    {
        private static readonly MultipleTransferQue instance = new MultipleTransferQue();

        private MultipleTransferQue() : base(x => x.tansferindex)
        {
        }

        public static MultipleTransferQue GetInstance
        {
            get { return instance; }
        }
    }
}
