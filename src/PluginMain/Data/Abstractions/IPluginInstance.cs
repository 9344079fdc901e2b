using System;
using System.Collections.Generic;
using Data.DTOs;
using Data.EventArguments;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace Data.Abstractions
{
    /// <summary>
    /// The instance plug-in that the main plugin finds (MEF export) and starts.
    /// </summary>
    public interface IPluginInstance
    {
        event EventHandler<bool> OnRequestRebootFromInstance;
        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;
        event EventHandler OnInstanceDisposed;

        List<string> ButtonsNames { get; }
        bool IsStoped { get; }

        void Init();
        void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple);
        void UpdateConfig(InstanceConfigurations newConfig);
        void BeforeReboot(string sender);
    }
}
