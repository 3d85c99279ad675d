/*
 * Wraps an Autofac container builder so startup code can chain registration groups, build once,
 * and then resolve services through the host. Register only queues actions on the builder, and
 * nothing can be resolved until Build creates the container. Build also resolves ConfigHelper at
 * once, so configuration files are checked while the container is built. The extension methods
 * bundle the application's registrations, with RegisterDefault supplying the event aggregator,
 * configuration and logger that other services depend on. The host also keeps its own file logger
 * for container messages, separate from the application logger.
 */
using Autofac;
using System;
using Prism.Events;
using Serilog;
using CyroTo.Configurations;
using System.IO;
using Serilog.Enrichers;

namespace CyroTo.DependencyInjection
{
    public class AutofacContainerHost
    {
        public static readonly string[] AssemblyFilters =
        {
            "CefSharp",
            "System.Xml"
        };

        private ContainerBuilder containerBuilder;

        private IContainer container;

        private readonly ILogger logger;

        public AutofacContainerHost()
        {
            containerBuilder = new ContainerBuilder();
            // Unnamed threads get ThreadName "--", because the constant property is only added
            // when WithThreadName set none. Files roll daily and at 3145728 bytes (3 MiB), and
            // retainedFileCountLimit null keeps every rolled file.
            logger = new LoggerConfiguration().Enrich.WithThreadId()
                                              .Enrich.WithThreadName()
                                              .Enrich.WithProperty("ThreadName", "--")
                                              .Enrich.WithProperty("ver", "1")
                                              .MinimumLevel.Verbose()
                                              .WriteTo.File(Path.Combine("logs", "container.log"),
                                                            rollingInterval: RollingInterval.Day,
                                                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] [{Properties:j}] [{ThreadId},{ThreadName}] {Message:lj}{NewLine}{Exception}",
                                                            fileSizeLimitBytes: 3145728,
                                                            rollOnFileSizeLimit: true,
                                                            retainedFileCountLimit: null).CreateLogger();
            
        }

        public ILogger Logger => logger;

        public AutofacContainerHost Register(Action<ContainerBuilder> action)
        {
            action(containerBuilder);
            return this;
        }

        /// <summary>
        /// Valid only after Build; before that the container field is null.
        /// </summary>
        public T Resolve<T>()
        {
            return container.Resolve<T>();
        }

        public T Resolve<T>(params Autofac.Core.Parameter[] parameters)
        {
            return container.Resolve<T>(parameters);
        }

        public object Resolve(Type type)
        {
            return container.Resolve(type);
        }

        public void Build()
        {
            IContainer temp = containerBuilder.Build();
            if (container != null)
                container = null;
            container = temp;
            temp = null;

            // Forces the ConfigHelper singleton to be created now, which creates the config
            // directory and throws if config.json is missing; ConfigHelper must be registered, for
            // example through RegisterDefault.
            container.Resolve<ConfigHelper>();
        }

        public void Stop()
        {
            // Disposing the container also disposes the disposable instances it created,
            // singletons included, so resolving afterwards fails.
            container?.Dispose();
        }
    }


    public static class AutofacContainerHostExtension
    {
        /// <summary>
        /// SerilogWrapper takes ConfigHelper in its constructor, so both are registered here; its
        /// optional configer parameter falls back to its default null unless an implementation is
        /// registered.
        /// </summary>
        public static AutofacContainerHost RegisterDefault(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
            {
                containerBuilder.RegisterType<EventAggregator>()
                                .As<IEventAggregator>()
                                .SingleInstance();

                containerBuilder.RegisterType<ConfigHelper>()
                                .SingleInstance();

                containerBuilder.RegisterType<Logging.SerilogWrapper>()
                                .As<CyroTo.Abstractions.ISimpleLogger>()
                                .SingleInstance();
            });
            return autofacContainerHost;
        }

        public static AutofacContainerHost RegisterUserManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
            {
                // These three have no lifetime set, so Autofac creates a new instance on each
                // resolve, unlike the singleton UserManager.
                containerBuilder.RegisterType<CyroTo.Authorization.LoginHelper>();
                containerBuilder.RegisterType<CyroTo.CloudAPIs.CertAPI>();
                containerBuilder.RegisterType<CyroTo.CloudAPIs.CCLoginAPI>();
                containerBuilder.RegisterType<CyroTo.Authorization.UserManager>()
                                .As<CyroTo.Abstractions.IUserManager>()
                                .SingleInstance();
            });

            return autofacContainerHost;
        }

        public static AutofacContainerHost RegisterStateStorageManagement(this AutofacContainerHost autofacContainerHost)
        {
            autofacContainerHost.Register(containerBuilder =>
            {
                // One shared state storage manager behind IStateStorageManager.
                containerBuilder.RegisterType<CyroTo.Stroage.StateStorageManager>()
                                .As<CyroTo.Abstractions.IStateStorageManager>()
                                .SingleInstance();
            });

            return autofacContainerHost;
        }
    }
}
