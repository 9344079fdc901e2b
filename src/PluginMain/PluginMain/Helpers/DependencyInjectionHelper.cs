/*
 * Keeps one static service provider so that static callers can resolve services without
 * constructor injection. Initialize registers logging, the external service client, the license
 * service and the system handler. ReInitialize later replaces the provider with one that adds
 * plugin-instance and console handlers plus update services chosen by license type. One of the two
 * must run before GetService or GetScopedService, which throw InvalidOperationException otherwise.
 */
using Data.Abstractions;
using Data.Enums;
using Data.ExternalServiceClients;
using Microsoft.Extensions.DependencyInjection;
using PluginMain.Abstractions;
using PluginMain.Services;
using PluginMain.Services.ServerConnectors;
using PluginMain.Services.Updaters;
using System;

namespace PluginMain.Helpers
{
    internal static class DependencyInjectionHelper
    {
        private static IServiceProvider _serviceProvider;

        internal static void Initialize()
        {
            var services = new ServiceCollection();

            // The two logger interfaces are separate singleton registrations of the same type, so
            // each interface gets its own instance.
            services.AddSingleton<IPluginLogger, IikoSdkPluginLoggingService>();
            services.AddSingleton<ILoggerService, IikoSdkPluginLoggingService>();
            services.AddScoped<IExternalServiceClient, RepositoryExternalServiceClient>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<ISystemHandler, SystemHandler>();

            _serviceProvider = services.BuildServiceProvider();
        }

        internal static T GetService<T>()
        {
            if (_serviceProvider == null)
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");

            // Returns the type's default, null for a reference type, when T is not registered,
            // rather than throwing.
            return _serviceProvider.GetService<T>();
        }

        internal static T GetScopedService<T>()
        {
            if (_serviceProvider == null)
                throw new InvalidOperationException("DI container has not been initialized. Call DIContainer.Initialize before using it.");
            // Each call opens its own scope, so a scoped service comes back as a new instance on
            // every call.
            var scope = _serviceProvider.CreateScope();
            return scope.ServiceProvider.GetService<T>();
        }

        internal static void ReInitialize(LicenseType licenseType)
        {
            // Until the rebuild below completes, both getters throw because the field is null.
            _serviceProvider = null;
            var services = new ServiceCollection();

            services.AddSingleton<IPluginLogger, IikoSdkPluginLoggingService>();
            services.AddSingleton<ILoggerService, IikoSdkPluginLoggingService>();
            services.AddSingleton<IPluginInstanceHandler, MefPluginInstanceHandler>();
            services.AddSingleton<IConsoleAppHandler, ConsoleAppHandler>();
            services.AddScoped<IExternalServiceClient, RepositoryExternalServiceClient>();
            services.AddScoped<ILicenseService, LicenseService>();
            services.AddScoped<ISystemHandler, SystemHandler>();

            // Gcs and Gcsc get RepositoryAutoUpdateService; ScsWs and ScscWs also get
            // WsServerConnector and a file repository; Free gets a stub. Any other value registers
            // no IUpdateService, so resolving it through GetService returns null.
            switch (licenseType)
            {
                case LicenseType.Gcs:
                case LicenseType.Gcsc:
                    services.AddSingleton<IUpdateService, RepositoryAutoUpdateService>();
                    break;
                case LicenseType.ScsWs:
                case LicenseType.ScscWs:
                    services.AddSingleton<IServerConnector, WsServerConnector>();
                    services.AddSingleton<IUpdateService, ServerUpdateService>();
                    services.AddScoped<IFileRepositoryService, FileRepositoryService>();
                    break;
                case LicenseType.Free:
                    services.AddSingleton<IUpdateService, StubUpdateService>();
                    break;
            }

            // The old provider is replaced without being disposed, so singletons from the first
            // build are created again in the new one.
            _serviceProvider = services.BuildServiceProvider();
        }
    }
}
