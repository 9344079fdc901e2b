// Stand-in for the iikoFront plugin API (Resto.Front.Api): only the members that PluginMain, its skin
// and its instance plug-ins call. The iikoFront stand-in (stubs/iikoFront) sets the services.
using System;
using System.Collections.Generic;
using System.Globalization;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IReceiptPrinter
    {
    }

    public interface ILog
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void WarnFormat(string format, params object[] args);
        void Error(string message);
        void Error(string message, Exception exception);
        void ErrorFormat(string format, params object[] args);
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback);
        void AddNotificationMessage(string message, string title);
        void AddWarningMessage(string message, string title);
        void AddErrorMessage(string message, string title);
        bool IsAllCafeSessionsClosed();
        Restaurant GetHostRestaurant();
        TerminalsGroup GetHostTerminalsGroup();
        Terminal GetHostTerminal();
        TerminalSettings GetHostTerminalSettings();
    }

    public interface INotificationService
    {
        IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing { get; }
    }

    public interface IIntegrationService
    {
        IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent);
        string GetDataStorageDirectoryPath();
        string GetApplicationVersion();
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static ILog Log { get; set; }
        public static IIntegrationService Integration { get; set; }
        public static Action<string> ShutdownHandler { get; set; }

        public static void Shutdown(string reason)
        {
            ShutdownHandler?.Invoke(reason);
        }
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        int ShowChooserPopup(string title, IReadOnlyList<string> items);
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public enum RestaurantServiceMode
    {
        FastFood,
        TableService
    }

    public class Currency
    {
        public string ShortName { get; set; }
    }

    public class Restaurant
    {
        public Guid DepartmentId { get; set; }
        public string Name { get; set; }
        public int? CrmId { get; set; }
        public string LegalName { get; set; }
        public Currency Currency { get; set; }
        public string CompanyName { get; set; }
        public string IikoUid { get; set; }
        public string DepartmentCode { get; set; }
    }

    public class TerminalsGroup
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public RestaurantServiceMode ServiceMode { get; set; }
    }

    public class Terminal
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public class TerminalSettings
    {
        public bool IsMainTerminal { get; set; }
        public CultureInfo UICulture { get; set; }
    }
}
