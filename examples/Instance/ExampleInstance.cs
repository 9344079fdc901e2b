using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Data.Abstractions;
using Data.DTOs;
using Data.EventArguments;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Instance
{
    /// <summary>
    /// A small instance plug-in: its buttons answer with a popup and change its configuration.
    /// </summary>
    [Export(typeof(IPluginInstance))]
    public class ExampleInstance : IPluginInstance
    {
        private const string HelloButton = "Example: hello";
        private const string ChangeConfigButton = "Example: change config";
        private readonly Version _version = typeof(ExampleInstance).Assembly.GetName().Version;
        private InstanceConfigurations _config = new InstanceConfigurations();

        public event EventHandler<bool> OnRequestRebootFromInstance;
        public event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
        public event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;
        public event EventHandler OnInstanceDisposed;

        public List<string> ButtonsNames { get; } = new List<string> { HelloButton, ChangeConfigButton };

        public bool IsStoped { get; private set; }

        public void Init()
        {
            var args = new ConfigInstanceEventArgs();
            OnNeedConfigInstance?.Invoke(this, args);
            UpdateConfig(args.Config ?? _config);
            PluginContext.Log.Info($"Example instance {_version} started");
        }

        public void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple)
        {
            if (buttonName == HelloButton)
            {
                tuple.Item1.ShowOkPopup("Example instance", $"Hello from the example instance {_version}");
            }
            else if (buttonName == ChangeConfigButton)
            {
                _config.Values["ChangedAt"] = DateTime.Now.ToString("s");
                OnConfigChangedFromInstance?.Invoke(this, _config);
            }
        }

        public void UpdateConfig(InstanceConfigurations newConfig)
        {
            _config = newConfig;
            PluginContext.Log.Info($"Example instance configuration: {string.Join(", ", _config.Values)}");
        }

        public void BeforeReboot(string sender)
        {
            IsStoped = true;
            PluginContext.Log.Info($"Example instance {_version}: BeforeReboot({sender})");
            OnInstanceDisposed?.Invoke(this, EventArgs.Empty);
        }
    }
}
