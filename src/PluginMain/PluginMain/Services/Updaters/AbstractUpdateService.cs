using Data;
using Data.Abstractions;
using Data.DTOs;
using Data.Enums;
using Data.EventArguments;
using Data.Extentions;
using Data.Helpers;
using Data.Models.Iiko;
using PluginMain.Abstractions;
using PluginMain.Dtos;
using PluginMain.Helpers;
using PluginMain.Properties;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace PluginMain.Services.Updaters
{
    internal abstract class AbstractUpdateService : IDisposable
    {
        protected IPluginInstanceHandler _pluginInstanceHandler;
        protected IConsoleAppHandler _consoleHandler;
        protected readonly List<IDisposable> _subscriptions = new List<IDisposable>();
        protected static IPluginLogger _logger;
        protected UpdateRulesInfo _rulesInfo;
        protected Version _updaterVersion;
        protected Timer _checkUpdateTimer;
        private Timer _inTimeUpdateTimer = new Timer(UpdateTimerEvent, "InTime", TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
        private IDisposable _updateInstancePluginButton, _updateMainPluginButton;
        private Timer _cafeSessionCloseUpdateTimer;
        public AbstractUpdateService(IPluginLogger logger, IConsoleAppHandler consoleHandler)
        {
            _logger = logger;
            _consoleHandler = consoleHandler;
        }

        public async Task<bool> TryInit()
        {
            _pluginInstanceHandler = DependencyInjectionHelper.GetService<IPluginInstanceHandler>();
            _pluginInstanceHandler.OnInstanceStarted += OnInstanceStartedAsync;
            _pluginInstanceHandler.OnInstanceDisposed += OnInstanceDisposedAsync;
            _subscriptions.Add(PluginContext.Notifications.CafeSessionClosing.Subscribe(CafeSessionClosing));
            _subscriptions.Add(_checkUpdateTimer);
            _subscriptions.Add(_inTimeUpdateTimer);
            TryInitExtended();
            using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())
            {
                if (!await TryCheckConditions())
                {
                    return false;
                }
                if (!File.Exists(SettingsHelper.UpdaterFileFullName))
                {
                    var suitableUpdaters = _rulesInfo.Updater.Where(x => !x.Value.Depricated && x.Value.MinMainPluginVersion <= SettingsHelper.MainPluginVersion
                        && (x.Value.MaxMainPluginVersion is null || SettingsHelper.MainPluginVersion <= x.Value.MaxMainPluginVersion) && (!x.Value.IsPreview || SettingsHelper.AllowPreview));
                    _updaterVersion = suitableUpdaters.Max(x => x.Key);

                    if (_updaterVersion is null)
                    {
                        _logger.Error("Could not find current version of Updater");
                        return false;
                    }
                    return await externalServiceClient.TryGetZipFile(SettingsHelper.UpdaterRepoPathUrl, $"Updater_{_updaterVersion.TransformVersion()}.zip", SettingsHelper.LocalPath, SettingsHelper.LocalPath);
                }
                return true;
            }
        }

        public async Task CheckUpdates(UpdateSource source = UpdateSource.Timer)
        {
            try
            {
                _logger.Info("CheckAndUpdate");

                #region update checking
                if (source.Equals("isStarted"))
                {
                    if (!await TryCheckConditions())
                    {
                        _logger.Info("Cannot CheckAndUpdate - cannot get rules");
                        return;
                    }
                    var startingLicenseType = MainPlugin.LicenseType;
                    var licenseService = DependencyInjectionHelper.GetScopedService<ILicenseService>();
                    var licenseType = await licenseService.TryCheckLicense(_updaterVersion);

                    if (licenseType.Equals(LicenseType.NotSupported))
                    {
                        _logger.Info("Cannot CheckAndUpdate - unlicensed");
                        return;
                    }
                    if (licenseType != startingLicenseType)
                    {
                        _logger.Warn($"Restarting plugin, because license type is '{licenseType}'");
                        SettingsHelper.ChangeIsNeedRebootProp();
                        return;
                    }
                }
                else if (File.Exists(SettingsHelper.UpdaterFileFullName))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName);
                    _updaterVersion = Version.Parse(versionInfo.FileVersion);
                }
                if (!await ShouldTriggerUpdate(source))
                {
                    return;
                }
                #endregion

                var checkUpdateRequest = new ConsoleAppDataCheckUpdateRequest
                {
                    Culture = IikoHelper.Culture,
                    AllowPreview = SettingsHelper.AllowPreview,
                    CurrentSdkVersion = IikoHelper.CurrentSdkVersion,
                    IikoFrontVersion = IikoHelper.IikoVersion,
                    InstancePluginVersion = MainPlugin.InstancePluginVersion,
                    LocalPath = SettingsHelper.LocalPath,
                    MainPluginVersion = SettingsHelper.MainPluginVersion,
                    UpdaterPathUrl = SettingsHelper.UpdaterRepoPathUrl,
                    UpdaterPluginVersion = _updaterVersion,
                    PluginName = SettingsHelper.PluginName,
                    PluginPathUrl = SettingsHelper.PluginRepoPathUrl,
                    SupportedSdkVersions = IikoHelper.SupportedSdkVersion.ToList(),
                    TerminalId = SettingsHelper.TerminalId,
                    Tag = new List<string>()
                };

                var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataCheckUpdateResponse>(ConsoleAppMethod.CheckUpdate, checkUpdateRequest);
                if (result is null)
                {
                    return;
                }
                _logger.Info($"CheckAndUpdate result '{result.Success}'");

                if (result.Success)
                {
                    ProcessCheckUpdatesSuccesResult(result);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public void StartUpdateMainPlugin(bool restartAfterUpdate)
        {
            try
            {
                _logger.Info("StatUpdateMainPlugin");

                var updateMainRequest = new ConsoleAppDataUpdateMainRequest
                {
                    Culture = IikoHelper.Culture,
                    FrontProcessId = IikoHelper.FrontProcessId,
                    LocalPath = SettingsHelper.LocalPath,
                    PluginName = SettingsHelper.PluginName,
                    RestartAfterUpdate = restartAfterUpdate
                };
                var result = _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(ConsoleAppMethod.UpdateMainPlugin, updateMainRequest);

                SettingsHelper.IsNeedUpdateMainPlugin = false;

                _logger.Info($"StartUpdateMainPlugin result '{result.Success}'");

            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Проверить возможно ли обновление до указанной версии инстанс-плагина
        /// </summary>
        public bool IsSupportCurrentSDK(Version instancePluginVersion)
        {
            if (_rulesInfo is null)
            {
                return false;
            }
            var upgradableVersion = VersionHelper.NormalizeVersion(instancePluginVersion);
            var isExistInstance = _rulesInfo.Instance.TryGetValue(upgradableVersion, out var ruleInfo);
            if (isExistInstance && ruleInfo?.SdkVersion.ToLower().Equals(IikoHelper.CurrentSdkVersion) == true)
            {
                return true;
            }
            else if (!isExistInstance)
            {
                _logger.Warn($"Current SDK version is '{IikoHelper.CurrentSdkVersion}' but rules could not be retrieved for instance [{instancePluginVersion}]");
                return true;
            }
            _logger.Warn($"[{instancePluginVersion}] support SDK version {ruleInfo?.SdkVersion} but current version '{IikoHelper.CurrentSdkVersion}'");
            return false;
        }
        /// <summary>
        /// Проверить, устарела ли указанная версия инстанс-плагина
        /// </summary>
        public bool IsDeprecated(Version instancePluginVersion)
        {
            if (_rulesInfo is null)
            {
                return false;
            }
            var normalizedVersion = VersionHelper.NormalizeVersion(instancePluginVersion);
            if (!_rulesInfo.Instance.TryGetValue(normalizedVersion, out var ruleInfo))
            {
                return false;
            }
            if (ruleInfo.Depricated)
            {
                _logger.Warn($"[{instancePluginVersion}] deprecated");
            }
            return ruleInfo.Depricated;
        }

        public async Task UpdateToVersion(ForceUpdateRequestDto forceUpdateRequest)
        {
            try
            {
                using (var externalServiceClient = DependencyInjectionHelper.GetScopedService<IExternalServiceClient>())

                {
                    switch (forceUpdateRequest.Component)
                    {
                        case PluginComponentType.MainPlugin:
                            await externalServiceClient.TryGetZipFile(SettingsHelper.PluginRepoPathUrl, $"{SettingsHelper.PluginName}_{forceUpdateRequest.Version.TransformVersion()}.zip", SettingsHelper.LocalPath, "");
                            StartUpdateMainPlugin(true);
                            break;
                        case PluginComponentType.Updater:
                            await externalServiceClient.TryGetZipFile(SettingsHelper.UpdaterRepoPathUrl, $"Updater_{forceUpdateRequest.Version.TransformVersion()}.zip", SettingsHelper.LocalPath, SettingsHelper.LocalPath);
                            break;
                        default:
                            _logger.Info($"Unsupported update component: '{forceUpdateRequest.Component}'");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        public async Task UpdateToVersion(Version version)
        {
            try
            {
                if (!await TryCheckConditions())
                {
                    _logger.Info("Cannot ForceUpdate - cannot get rules");
                    return;
                }
                if (IsSupportCurrentSDK(version))
                {
                    var forceUpdateRequest = new ConsoleAppDataForceUpdateRequest
                    {
                        Culture = IikoHelper.Culture,
                        LocalPath = SettingsHelper.LocalPath,
                        RestartAfterUpdate = true,
                        Version = version,
                        InstancePluginVersion = MainPlugin.InstancePluginVersion,
                        MainPluginVersion = SettingsHelper.MainPluginVersion,
                        UpdaterPluginVersion = _updaterVersion,
                        AllowPreview = SettingsHelper.AllowPreview,
                        PluginPathUrl = SettingsHelper.PluginRepoPathUrl,
                        UpdaterPathUrl = SettingsHelper.UpdaterRepoPathUrl,
                        PluginName = SettingsHelper.PluginName,
                        FrontProcessId = IikoHelper.FrontProcessId,
                    };
                    _consoleHandler.LaunchConsoleAppUpdater<ConsoleAppDataSuccesResponse>(
                        ConsoleAppMethod.UpdateToVersion, forceUpdateRequest);
                    SettingsHelper.ChangeIsNeedRebootProp();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        protected abstract Task GetPluginsRepoUrls();
        protected abstract Task<UpdateRulesInfo> GetUpdateRules();
        protected abstract void TryInitExtended();
        protected async static void UpdateTimerEvent(object state)
        {
            try
            {
                if (!(state is string str))
                {
                    return;
                }
                var updater = DependencyInjectionHelper.GetService<IUpdateService>();
                if (str == "CheckSettings")
                {
                    await updater.CheckUpdates();
                    return;
                }
                else if (str == "CafeSessionClosed")
                {
                    if (!PluginContext.Operations.IsAllCafeSessionsClosed())
                    {
                        return;
                    }

                    await updater.CheckUpdates(UpdateSource.CafeSessionClosed);
                }
                else if (str == "InTime")
                {
                    if (SettingsHelper.UpdateInTime is null)
                    {
                        return;
                    }
                    var now = DateTime.Now;
                    var inTime = SettingsHelper.UpdateInTime.Value;
                    if (now.Hour == inTime.Hour && now.Minute == inTime.Minute)
                    {
                        await updater.CheckUpdates(UpdateSource.Time);
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
                if (SettingsHelper.IsNeedUpdateMainPlugin)
                {
                    updater.StartUpdateMainPlugin(true);
                }
                else if (SettingsHelper.IsNeedUpdateInstance)
                {
                    SettingsHelper.ChangeIsNeedRebootProp();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        protected async Task<bool> TryCheckConditions()
        {
            await GetPluginsRepoUrls();
            var updateRule = await GetUpdateRules();
            if (updateRule is not null)
            {
                _rulesInfo = updateRule;
            }
            if (_rulesInfo is null)
            {
                return false;
            }
            if (File.Exists(SettingsHelper.UpdaterFileFullName))
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(SettingsHelper.UpdaterFileFullName);
                _updaterVersion = Version.Parse(versionInfo.FileVersion);
            }

            await IikoHelper.SetProps();
            return true;
        }

        private void CafeSessionClosing(ValueTuple<IReceiptPrinter, IViewManager> tuple)
        {
            try
            {
                if (!SettingsHelper.UpdateWhenCafeSassionClosed
                    || (SettingsHelper.VersionToUpdate is not null && SettingsHelper.VersionToUpdate <= MainPlugin.InstancePluginVersion))
                {
                    return;
                }
                _cafeSessionCloseUpdateTimer?.Dispose();
                _subscriptions.Add(_cafeSessionCloseUpdateTimer = new Timer(UpdateTimerEvent, "CafeSessionClosed", TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30)));
            }
            catch (Exception ex)
            {
                _logger?.Error(ex);
            }
        }

        private void ProcessCheckUpdatesSuccesResult(ConsoleAppDataCheckUpdateResponse result)
        {
            if (result.IsNeedUpdateUpdater)
            {
                try
                {
                    Thread.Sleep(5000);
                    ZipFileHalper.ExtractToDirectory(SettingsHelper.LocalPath, new List<string> { "Updater" }, SettingsHelper.LocalPath, true);
                }
                catch (Exception ex)
                {
                    _logger.Error($"{ex}");
                    TryUpdateFileUpdater();
                }
            }

            if (result.IsNeedUpdateMainPlugin)
            {
                if (_updateMainPluginButton is null)
                {
                    SettingsHelper.IsNeedUpdateMainPlugin = result.IsNeedUpdateMainPlugin;
                    _updateMainPluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Resource.ForceUpdate}", UpdateMainPlugin);
                    _subscriptions.Add(_updateMainPluginButton);
                }
            }
            else if (result.IsNeedUpdateInstance)
            {
                SettingsHelper.IsNeedUpdateInstance = result.IsNeedUpdateInstance;
                if (SettingsHelper.IsNeedForceUpdate)
                {
                    SettingsHelper.ChangeIsNeedRebootProp();
                    return;
                }
                if (_updateInstancePluginButton is null)
                {
                    _updateInstancePluginButton = PluginContext.Operations.AddButtonToPluginsMenu($"{SettingsHelper.PluginName}: {Resource.ForceUpdate}", UpdateInstancePlugin);
                    _subscriptions.Add(_updateInstancePluginButton);
                }
            }
        }

        private bool TryUpdateFileUpdater()
        {
            string updaterFolder = string.Empty;
            try
            {
                var directories = Directory.GetDirectories(SettingsHelper.LocalPath);
                _logger.Info($"Directories in path:" + string.Join("; ", directories));
                updaterFolder = directories.FirstOrDefault(x => x.Contains("Updater"));

                if (string.IsNullOrEmpty(updaterFolder))
                {
                    _logger.Warn("Updater path not found");
                    return false;
                }
                string updaterFileName = "Updater.exe";

                string sourcePath = Path.Combine(updaterFolder, updaterFileName);
                string destPath = Path.Combine(SettingsHelper.LocalPath, updaterFileName);

                if (!File.Exists(sourcePath))
                {
                    _logger.Info($"File '{updaterFileName}' not found");
                    return false;
                }
                File.Copy(sourcePath, destPath, true);
                _logger.Info($"Updater successfuly updated");
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"{ex}");
                return false;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(updaterFolder) && Directory.Exists(updaterFolder))
                {
                    Directory.Delete(updaterFolder, true);
                }
            }
        }

        private void UpdateMainPlugin(ValueTuple<IViewManager, IReceiptPrinter> tuple)
        {
            try
            {
                SettingsHelper.IsNeedUpdateMainPlugin = false;
                StartUpdateMainPlugin(true);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private void UpdateInstancePlugin(ValueTuple<IViewManager, IReceiptPrinter> tuple)
        {
            try
            {
                SettingsHelper.ChangeIsNeedRebootProp();
                tuple.Item1.ShowOkPopup(Resource.Restart, Resource.Success);
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private async void OnInstanceStartedAsync(object sender, EventArgs e)
        {
            try
            {
                var response = await SendStartedInstanceVersionAsync();
                if (response is not null && response.Success)
                {
                    if (!MainPlugin.LicenseType.Equals(response.LicenseType))
                    {
                        _logger.Warn($"Changed license type from '{MainPlugin.LicenseType}' to '{response.LicenseType}'. The plugin will be reloaded.");
                        SettingsHelper.ChangeIsNeedRebootProp();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        private async void OnInstanceDisposedAsync(object sender, EventArgs e)
        {
            try
            {
                await SendInstanceDisposedAsync();
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        protected abstract Task<SetStartedInstanceResponse> SendStartedInstanceVersionAsync();
        protected abstract Task SendInstanceDisposedAsync();
        protected abstract Task<bool> ShouldTriggerUpdate(UpdateSource source);

        public void Dispose()
        {
            _subscriptions?.ForEach(s => s?.Dispose());
        }
    }
}
