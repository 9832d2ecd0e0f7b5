using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Cloudtoid.Interprocess;
using FileQuickie.CoreTypes;
using FileQuickie.Updater;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace Service
{
    /// <summary>The background service as a hosted service of a generic host; its run is ServiceRunClosure.</summary>
    internal sealed class FileQuickieService : BackgroundService
    {
        /// <summary>The connected windows by id: the queue the service answers on and the one it reads.</summary>
        internal Dictionary<Guid, Tuple<IPublisher, ISubscriber>> clients = new Dictionary<Guid, Tuple<IPublisher, ISubscriber>>();
        internal bool updating;
        internal IHostApplicationLifetime hostedLifetime;

        public FileQuickieService(IHostApplicationLifetime hostedLifetime)
        {
            this.hostedLifetime = hostedLifetime;
        }

        internal void checkForUpdate(StringStorage storage) => ServiceUpdater.UpdateAttempt(this, storage).GetAwaiter().GetResult();

        /// <summary>Retries every 10 s until the app server answers.</summary>
        internal FSharpAsync<Unit> waitForInternet() => new ServiceUpdater.CheckConnectionWorkflowClosure(this).Invoke(null);

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            Task run = FSharpAsync.StartAsTask(new ServiceUpdater.ServiceRunClosure(this, stoppingToken).Invoke(null), null, null);
            // The drive is served until it is unmounted at process exit, so stopping the host
            // does not wait for the run.
            return Task.WhenAny(run, Task.Delay(Timeout.Infinite, stoppingToken));
        }
    }

    public static class Program
    {
        /// <summary>Runs the service until the host is stopped (Ctrl-C, SIGTERM, or an update).</summary>
        public static int main(string[] args)
        {
            using IHost host = Host.CreateDefaultBuilder()
                .ConfigureServices(services => services.AddHostedService<FileQuickieService>())
                .Build();
            host.Run();
            return 0;
        }
    }
}
