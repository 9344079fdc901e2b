using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using PluginMain.Services;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace PluginMain
{
    [Serializable]
    public class MainPlugin : IDisposable
    {
        static public Version? InstancePluginVersion { get; internal set; }

        static public bool IsInstanceStarted
        {
            get
            {
                return (InstancePluginVersion != null);
            }
        }

        static public Guid PluginId { get; internal set; }

        static public LicenseType LicenseType { get; internal set; }

        private readonly List<IDisposable>? _subscriptions;
        private readonly IUpdateService? _updater;
        private readonly IPluginInstanceHandler? _pluginInstanceHandler;
        private readonly IPluginLogger? _logger;

        public MainPlugin(MainPluginOptions options)
        {
            try
            {
                SettingsHelper.SetSkinPluginInfo(options);

                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
                TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

                _subscriptions = new List<IDisposable>(1)
                {
                    PluginContext.Operations.AddButtonToPluginsMenu(SettingsHelper.PluginName, PluginButtonPressed)
                };

                DependencyInjectionHelper.Initialize();

                SettingsHelper.CheckAndOverrideSettings();

                IikoHelper.SetProps().Wait();

                _logger = DependencyInjectionHelper.GetService<IPluginLogger>();

                _logger.Info($"Main plugin dll version: {SettingsHelper.MainPluginDllVersion}");

                Version? updaterDllVersion = null;
                if (File.Exists(SettingsHelper.UpdaterFileFullName))
                {
                    updaterDllVersion = Version.Parse(FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName).FileVersion);
                }

                LicenseType licenseType = DependencyInjectionHelper.GetService<ILicenseService>().TryCheckLicense(updaterDllVersion).GetAwaiter().GetResult();

                if (licenseType is LicenseType.Fail or LicenseType.Unlicensed)
                {
                    _logger.Info($"Cannot start plugin - unlicensed");

                    return;
                }

                DependencyInjectionHelper.ReInitialize(licenseType);

                _updater = DependencyInjectionHelper.GetService<IUpdateService>();

                _subscriptions.Add(_updater);

                while (!_updater.IsInitialized)
                {
                    Thread.Sleep(300);
                }

                if (_updater.TryInit().GetAwaiter().GetResult())
                {
                    _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();

                    _pluginInstanceHandler.GetMaxVersionInstanceInfo();

                    _updater.CheckUpdates(UpdateSource.Startup).GetAwaiter().GetResult();

                    _subscriptions.Add(_pluginInstanceHandler);

                    if (_pluginInstanceHandler.TryStartInstance())
                    {
                        PluginContext.Operations.AddNotificationMessage($"{SettingsHelper.PluginName} {Properties.Resource.Started}!", SettingsHelper.PluginName ?? "");
                    }
                }
            }
            catch (ReflectionTypeLoadException ex)
            {
                PluginContext.Log.Error($"{ex}");

                foreach (Exception el in ex.LoaderExceptions)
                {
                    PluginContext.Log.Error($"{el}");
                }

                PluginContext.Operations.AddErrorMessage(Properties.Resource.DllLoadException, SettingsHelper.PluginName);

                _pluginInstanceHandler?.LoadInstanceExeption(ex.Message);
            }
            catch (Exception ex)
            {
                PluginContext.Log.Error($"{ex}");
            }

            _subscriptions.Add(new Timer(TimerEvent, null, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5)));
        }

        private void PluginButtonPressed((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            List<string> buttons = new()
            {
                Properties.Resource.Restart,
                Properties.Resource.CheckUpdates,
                Properties.Resource.UpdateSettings
            };

            if (_pluginInstanceHandler != null)
            {
                buttons.AddRange(_pluginInstanceHandler.GetInstanceButtons());
            }

            int choosenButton = tuple.viewManager.ShowChooserPopup(SettingsHelper.PluginName, buttons);

            if (choosenButton == -1) return;

            switch (choosenButton)
            {
                case 0:
                    SetIsNeedReboot(tuple);
                    break;
                case 1:
                    CheckUpdates(tuple);
                    break;
                case 2:
                    UpdateSettings(tuple);
                    break;
                default:
                    _pluginInstanceHandler?.ButtonPressed(buttons[choosenButton], tuple);
                    break;
            }
        }

        private void UpdateSettings((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.CheckAndOverrideSettings();

                tuple.viewManager.ShowOkPopup(Properties.Resource.UpdateSettings, Properties.Resource.Success);
            }
            catch (Exception ex)
            {
                _logger!.Error(ex);
            }
        }

        private void CheckUpdates((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                _updater!.CheckUpdates(UpdateSource.Manual).Wait();

                tuple.viewManager.ShowOkPopup(Properties.Resource.CheckUpdates, Properties.Resource.Success);
            }
            catch (Exception ex)
            {
                _logger!.Error(ex);
            }
        }

        private void SetIsNeedReboot((IViewManager viewManager, IReceiptPrinter receiptPrinter) tuple)
        {
            try
            {
                SettingsHelper.ChangeIsNeedRebootProp();

                tuple.viewManager.ShowOkPopup(Properties.Resource.Restart, Properties.Resource.Success);
            }
            catch (Exception ex)
            {
                _logger!.Error(ex);
            }
        }

        private void TimerEvent(object? state)
        {
            if (SettingsHelper.IsNeedReboot)
            {
                SettingsHelper.ChangeIsNeedRebootProp();

                _pluginInstanceHandler?.BeforeReboot("TimerEvent");

                _subscriptions?.ForEach(x => x?.Dispose());

                throw new InvalidOperationException("REBOOT!");
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            if (!e.Exception.Message.Contains("REBOOT!"))
            {
                _logger?.Error($"Unobserved exception in task scheduler", e.Exception);
            }
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (!((Exception)e.ExceptionObject).Message.Contains("REBOOT!"))
            {
                _logger?.Error($"Unhandled exception in app domain", (Exception)e.ExceptionObject);
            }
        }

        public void Dispose()
        {
            _logger?.Warn($"Dispose plugin{(SettingsHelper.IsNeedUpdateMainPlugin ? " - main plugin update started." : ".")}");

            if (SettingsHelper.IsNeedUpdateMainPlugin)
            {
                _updater!.StartUpdateMainPlugin();
            }           
            
            _subscriptions?.ForEach(x => x?.Dispose());
        }
    }
}
