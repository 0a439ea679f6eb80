// Stand-in for the framework's microservice chassis and hosting helpers, on Microsoft.Extensions.Hosting.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.Libs.IO;
using Braroro.Elvovia.Libs.Serialization;
using Braroro.Elvovia.TC.Libs.Abstractions.Config;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;
using Braroro.Elvovia.TC.Libs.Abstractions.Mapping;
using Braroro.Elvovia.TC.Libs.Abstractions.Util;
using Braroro.Elvovia.TC.Libs.DataAccess;
using Braroro.Elvovia.TC.Libs.DataAccess.PostgreSQL;
using Braroro.Elvovia.TC.Libs.DataLayer.Measuring;
using Braroro.Elvovia.TC.Libs.Mapping.AutoMapper;
using Braroro.Elvovia.TC.Libs.Messaging;
using Braroro.Elvovia.TC.Libs.StatusMap;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Braroro.Elvovia.TC.Libs.MicroserviceChassis
{
    public static class ServiceProgram
    {
        /// <summary>
        /// Runs the factory's hosted services until the host stops (Ctrl+C). Relative paths in the
        /// settings are taken from the program's folder.
        /// </summary>
        public static Task Main(IDependencyFactory factory)
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
            HostApplicationBuilder builder = Host.CreateApplicationBuilder();
            foreach (IHostedService service in factory.Resolve<IEnumerable<IHostedService>>())
            {
                builder.Services.AddSingleton(service);
            }
            return builder.Build().RunAsync();
        }

        /// <summary>
        /// The framework's own services, each built from configuration when first resolved.
        /// </summary>
        internal static void RegisterFrameworkServices(IDependencyFactory factory)
        {
            factory.Register(typeof(IConfiguration), null, () => new ConfigurationBuilder()
                .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
                .AddEnvironmentVariables()
                .Build(), true);
            factory.RegisterTypeAsSingleton<ICrypter, Crypter>();
            factory.RegisterConfig<DatabaseConfig, DatabaseConfig>();
            factory.RegisterTypeAsSingleton<IPostgreSqlLink, DatabaseLink>();
            factory.RegisterTypeAsSingleton<IMessageBroker, FileMessageBroker>();
            factory.RegisterTypeAsSingleton<IStatusMap, FileStatusMap>();
            factory.RegisterTypeAsSingleton<IMeasurementAgent, FileMeasurementAgent>();
            factory.RegisterTypeAsSingleton<IMapperResolver, AutoMapperResolver>();
            factory.RegisterTypeAsSingleton<IJsonSerializer, JsonSerializer>();
            factory.RegisterType<IFileSystemWatcher, FileWatcher>();
            factory.RegisterTypeAsSingleton<IFileHelper, FileHelper>();
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.ServiceHosting
{
    public static class ServiceHostingExtensions
    {
        public static void RegisterService<T>(this IDependencyFactory factory) where T : IHostedService =>
            factory.RegisterTypeAsSingleton<IHostedService, T>(typeof(T).FullName);
    }

    public abstract class HostedServiceBase : BackgroundService
    {
        private Timer timer;

        /// <summary>
        /// Calls OnTimerElapsed after the due time and then every period; the next tick is
        /// scheduled only when the previous one has ended, so ticks never overlap.
        /// </summary>
        protected void StartTimer(TimerOptions options)
        {
            timer = new Timer(state =>
            {
                try
                {
                    OnTimerElapsed(state);
                }
                catch (Exception e)
                {
                    Logger.Error("Error on timer elapsed", e);
                }

                try
                {
                    timer.Change(options.Period, Timeout.InfiniteTimeSpan);
                }
                catch (ObjectDisposedException)
                {
                    // The service stopped during the tick.
                }
            }, null, Timeout.Infinite, Timeout.Infinite);
            timer.Change(options.DueTime, Timeout.InfiniteTimeSpan);
        }

        protected virtual void OnTimerElapsed(object state)
        {
        }

        public override void Dispose()
        {
            timer?.Dispose();
            base.Dispose();
        }
    }
}

namespace Braroro.Elvovia.TC.Libs.Abstractions.Util
{
    public class TimerOptions
    {
        public TimeSpan DueTime { get; set; }

        public TimeSpan Period { get; set; }
    }

    /// <summary>
    /// The project calls no member of the crypter: passwords in the settings are plain.
    /// </summary>
    public interface ICrypter
    {
    }

    public class Crypter : ICrypter
    {
    }
}
