// Stand-in for Cloudtoid.Interprocess (not served here): a small working queue between processes.
// Each queue is a folder under the temp path; each message is one file, written aside and then
// renamed in, so a reader never sees half a message; messages are taken oldest first.
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Cloudtoid.Interprocess
{
    public sealed class QueueOptions
    {
        public QueueOptions(string queueName, long capacity)
        {
            QueueName = queueName;
            Capacity = capacity;
        }

        public string QueueName { get; }
        public long Capacity { get; }
        internal string Folder => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "filequickie-queues", QueueName)).FullName;
    }

    public interface IPublisher : IDisposable
    {
        bool TryEnqueue(ReadOnlySpan<byte> message);
    }

    public interface ISubscriber : IDisposable
    {
        ReadOnlyMemory<byte> Dequeue(CancellationToken cancellation);
    }

    public sealed class QueueFactory
    {
        public IPublisher CreatePublisher(QueueOptions options) => new Publisher(options);
        public ISubscriber CreateSubscriber(QueueOptions options) => new Subscriber(options);
    }

    internal sealed class Publisher : IPublisher
    {
        private static long sequence;
        private readonly QueueOptions options;

        internal Publisher(QueueOptions options) => this.options = options;

        /// <summary>False when the messages waiting in the queue would pass its capacity.</summary>
        public bool TryEnqueue(ReadOnlySpan<byte> message)
        {
            string folder = options.Folder;
            long waiting = new DirectoryInfo(folder).EnumerateFiles("*.msg").Sum(WaitingLength);
            if (waiting + message.Length > options.Capacity)
                return false;
            string name = $"{DateTime.UtcNow.Ticks:D20}-{Interlocked.Increment(ref sequence):D12}-{Environment.ProcessId}";
            string aside = Path.Combine(folder, name + ".tmp");
            File.WriteAllBytes(aside, message.ToArray());
            File.Move(aside, Path.Combine(folder, name + ".msg"));
            return true;
        }

        /// <summary>A message that a reader takes while the queue is counted no longer counts.</summary>
        private static long WaitingLength(FileInfo file)
        {
            try
            {
                return file.Length;
            }
            catch (FileNotFoundException)
            {
                return 0;
            }
        }

        public void Dispose()
        {
        }
    }

    internal sealed class Subscriber : ISubscriber
    {
        private readonly QueueOptions options;

        internal Subscriber(QueueOptions options) => this.options = options;

        /// <summary>Waits until a message is there, then takes the oldest.</summary>
        public ReadOnlyMemory<byte> Dequeue(CancellationToken cancellation)
        {
            while (true)
            {
                cancellation.ThrowIfCancellationRequested();
                foreach (string file in Directory.GetFiles(options.Folder, "*.msg").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string taken = file + ".taken";
                    try
                    {
                        File.Move(file, taken);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    byte[] message = File.ReadAllBytes(taken);
                    File.Delete(taken);
                    return message;
                }
                Thread.Sleep(2);
            }
        }

        /// <summary>The queue goes with its reader: what is left in it is dropped.</summary>
        public void Dispose()
        {
            try
            {
                Directory.Delete(options.Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
