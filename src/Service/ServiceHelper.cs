using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using FileQuickie.Updater.FuseBridge;
using FileQuickie.CoreTypes;
using FileQuickie.Streams;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using FileQuickie.Updater;

namespace Service
{
    internal static class ServiceHelper
    {
        /// <summary>The VFS path for a path as the kernel gives it: "/"-rooted, no trailing slash.</summary>
        internal static string fileNameCleaner(CoreModel model, string path) => model.VFS.GetMountNormalizedPath(path ?? "");

        /// <summary>
        /// One open handle's streams on one path: a rent takes an idle stream or opens a new one,
        /// a return makes it idle again, and disposing the context disposes every stream it opened.
        /// </summary>
        internal sealed class Context : IDisposable
        {
            public string path;
            private readonly FSharpFunc<Unit, FSharpAsync<IStream>> opener;
            private readonly ConcurrentStack<IStream> idle = new ConcurrentStack<IStream>();
            private readonly List<IStream> opened = new List<IStream>();

            public Context(string path, FSharpFunc<Unit, FSharpAsync<IStream>> opener)
            {
                this.path = path;
                this.opener = opener;
            }

            internal FSharpAsync<IStream> RentStreamAsync() => FSharpAsync.AwaitTask(RentAsync());

            private async Task<IStream> RentAsync()
            {
                if (idle.TryPop(out IStream stream))
                    return stream;
                stream = await opener.Invoke(null);
                lock (opened)
                    opened.Add(stream);
                return stream;
            }

            internal FSharpAsync<Unit> ReturnStreamAsync(IStream stream)
            {
                idle.Push(stream);
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Zero();
            }

            public void Dispose()
            {
                idle.Clear();
                lock (opened)
                {
                    foreach (IStream stream in opened)
                        stream.Dispose();
                    opened.Clear();
                }
            }
        }
    }

    internal static class AsyncBoxer
    {
        /// <summary>Boxes an async's result, so calls of every result type answer as one FSharpAsync&lt;object&gt;.</summary>
        internal static FSharpAsync<object> Box<T>(FSharpAsync<T> computation) =>
            ExtraTopLevelOperators.DefaultAsyncBuilder.Delay(new ServiceUpdater.DelayedAsync<T>(computation));
    }
}
