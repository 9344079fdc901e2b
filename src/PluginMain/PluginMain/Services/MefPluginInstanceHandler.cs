using Data.Abstractions;
using Data.DTOs;
using Data.EventArguments;
using Data.Helpers;
using PluginMain.Abstractions;
using PluginMain.Helpers;
using Resto.Front.Api;
using Resto.Front.Api.UI;
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Collections.Generic;
using System.IO;

namespace PluginMain.Services
{
    [Serializable]
    class MefPluginInstanceHandler : IPluginInstanceHandler, IDisposable
    {
        private IPluginLogger logger;
        private IUpdateService updateService;
        private readonly List<IDisposable> _subscriptions;
        private AggregateCatalog _catalog;
        private CompositionContainer _container;

        public MefPluginInstanceHandler(IPluginLogger logger, IUpdateService updateService)
        {
            this.logger = logger;
            this.updateService = updateService;

            _subscriptions = new List<IDisposable>();
        }

        [ImportMany]
        public IEnumerable<IPluginInstance> Instances { get; set; }

        public string InstancePath { get; set; }

        public Version InstanceVersion { get; set; }

        public event EventHandler OnInstanceStarted;

        public event EventHandler OnInstanceDisposed;

        public event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;

        public event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        public bool TryStartInstance()
        {
            var maxAssemblyByVersion = GetMaxVersionInstanceInfo();
            if (maxAssemblyByVersion == null)
            {
                throw new InvalidOperationException("Instance is null. REBOOT!");
            }

            LoadPlugin(maxAssemblyByVersion.Value);
            OnInstanceStarted?.Invoke("IPluginInstanceHandler", null);

            return true;
        }

        public void LoadInstanceExeption(string message)
        {
            MainPlugin.InstancePluginVersion = Version.Parse("999.0.0.999");
            InstanceVersion = MainPlugin.InstancePluginVersion;
            OnInstanceStarted?.Invoke("IPluginInstanceHandler", null);
            Thread.Sleep(1000);
            MainPlugin.InstancePluginVersion = Version.Parse("0.0.0.0");
            InstanceVersion = MainPlugin.InstancePluginVersion;
        }

        public KeyValuePair<string, Version>? GetMaxVersionInstanceInfo()
        {
            KeyValuePair<string, Version>? result = null;
            List<string> instanceAssemblys = new List<string>();
            var directorys = Directory.GetDirectories(SettingsHelper.LocalPath).Where(x => x.ToLower().Contains("instance"));
            if (directorys == null || !directorys.Any())
            {
                return null;
            }

            foreach (var dir in directorys)
            {
                instanceAssemblys.AddRange(Directory.GetFiles(dir, "*.dll"));
            }

            foreach (var assemblyPath in instanceAssemblys)
            {
                try
                {
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(assemblyPath);
                    Version version = Version.Parse(fileVersion.FileVersion.EnsureFullVersionFormat());

                    var directoryName = Path.GetDirectoryName(assemblyPath);
                    var folder = Path.GetFileName(directoryName);

                    logger.Warn($"Folder '{folder}' contains assembly '{fileVersion.InternalName}' ({fileVersion.ProductName})[{version}]");

                    if (fileVersion.ProductName.ToLower().Contains("instance"))
                    {
                        if (!result.HasValue || result.Value.Value < version)
                        {
                            if (updateService.IsSupportCurrentSDK(version) &&
                                !updateService.IsDeprecated(version))
                            {
                                InstanceVersion = version;
                                MainPlugin.InstancePluginVersion = version;
                                InstancePath = directoryName;
                                result = new KeyValuePair<string, Version>(directoryName, version);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Error check assembly " + assemblyPath + ": " + ex.Message);
                }
            }

            return result;
        }



        private void LoadPlugin(KeyValuePair<string, Version> maxVersionAssembly)
        {
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var assemblyName = new AssemblyName(args.Name);
                var dependencyPath = Path.Combine(InstancePath, assemblyName.Name + ".dll");
                if (System.IO.File.Exists(dependencyPath))
                {
                    logger.Info($"Trying to resolve assembly '{dependencyPath}'");
                    return Assembly.LoadFrom(dependencyPath);
                }

                return null;
            };

            logger.Info($"Using instance[{maxVersionAssembly.Value}] from '{Path.GetFileName(InstancePath)}'");

            var dircatalog = new DirectoryCatalog(maxVersionAssembly.Key);
            _catalog = new AggregateCatalog(dircatalog);
            _container = new CompositionContainer(_catalog);
            AttributedModelServices.ComposeParts(_container, this);

            _subscriptions.Add(_container);
            _subscriptions.Add(_catalog);

            if (Instances == null)
            {
                return;
            }

            foreach (var Instance in Instances)
            {
                Instance.OnRequestRebootFromInstance += OnRequestRebootFromInstance;
                Instance.OnConfigChangedFromInstance += ConfigChangedFromInstance;
                Instance.OnNeedConfigInstance += OnNeedConfigInstance;
                Instance.OnInstanceDisposed += OnInstanceDisposed;
                Instance.Init();
            }
        }

        private void ConfigChangedFromInstance(object sender, InstanceConfigurations e)
        {
            OnConfigChangedFromInstance?.Invoke(sender, e);
        }

        private void OnRequestRebootFromInstance(object sender, bool e)
        {
            SettingsHelper.ChangeIsNeedRebootProp();
        }

        public List<string> GetInstanceButtons()
        {
            if (Instances != null && Instances.Any())
            {
                return Instances.First().ButtonsNames;
            }
            return new List<string>();
        }

        public void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple)
        {
            try
            {
                if (Instances == null)
                {
                    return;
                }

                foreach (var Instance in Instances)
                {
                    Instance.ButtonPressed(buttonName, tuple);
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
        }

        public void UpdateConfig(InstanceConfigurations newConfig)
        {
            if (Instances == null)
            {
                return;
            }

            foreach (var Instance in Instances)
            {
                Instance.UpdateConfig(newConfig);
            }
        }

        public void BeforeReboot(string sender)
        {
            if (Instances != null && Instances.Any())
            {
                foreach (var item in Instances)
                {
                    item.OnConfigChangedFromInstance -= ConfigChangedFromInstance;

                    if (!item.IsStoped)
                    {
                        item.BeforeReboot(sender);
                    }
                }
            }
        }

        public void Dispose()
        {
            BeforeReboot("Dispose");

            _subscriptions?.ForEach(s =>
            {
                s?.Dispose();
            });
        }
    }
}
