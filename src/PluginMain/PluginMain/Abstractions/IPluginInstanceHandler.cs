using System;
using System.Collections.Generic;
using Data.DTOs;
using Data.EventArguments;
using Resto.Front.Api;
using Resto.Front.Api.UI;

namespace PluginMain.Abstractions
{
    public interface IPluginInstanceHandler : IDisposable
    {
        Version InstanceVersion { get; }

        event EventHandler OnInstanceStarted;
        event EventHandler OnInstanceDisposed;
        event EventHandler<InstanceConfigurations> OnConfigChangedFromInstance;
        event EventHandler<ConfigInstanceEventArgs> OnNeedConfigInstance;

        bool TryStartInstance();
        void LoadInstanceExeption(string message);
        KeyValuePair<string, Version>? GetMaxVersionInstanceInfo();
        List<string> GetInstanceButtons();
        void ButtonPressed(string buttonName, (IViewManager, IReceiptPrinter) tuple);
        void UpdateConfig(InstanceConfigurations newConfig);
        void BeforeReboot(string sender);
    }
}
