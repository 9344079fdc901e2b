// Stand-in for the iikoFront host program: it sets the plugin API services, writes what a real front writes
// (plugin log, cash-server.log, config.xml) under its data storage folder, loads the front plugin of a plugin
// folder, keeps the plugin-menu buttons, shows popups and messages on the console and raises cafe-session events.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Resto.Front.Api;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.UI;

namespace iikoFront
{
    public class Front : IOperationService, INotificationService, IIntegrationService, ILog
    {
        private readonly string _pluginFolder;
        private readonly string _dataFolder;
        private readonly string _pluginLog;
        private readonly Subject<(IReceiptPrinter printer, IViewManager vm)> _cafeSessionClosing = new();

        public Front(string pluginFolder, string dataFolder)
        {
            _pluginFolder = Path.GetFullPath(pluginFolder);
            _dataFolder = Path.GetFullPath(dataFolder).TrimEnd('/') + "/";
            _pluginLog = $"{_dataFolder}Logs/plugin-{Path.GetFileName(_pluginFolder.TrimEnd('/'))}.log";
            Directory.CreateDirectory($"{_dataFolder}Logs");
            var hwid = string.Concat(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(Environment.MachineName)).Select(x => x.ToString("x2")));
            File.WriteAllText($"{_dataFolder}Logs/cash-server.log", $"{DateTime.Now:s} [INFO] CashServer starting{Environment.NewLine}"
                + $"{DateTime.Now:s} [INFO] CashServer started{Environment.NewLine}{DateTime.Now:s} [INFO] Ready{Environment.NewLine}"
                + $"{DateTime.Now:s} [INFO] Hardware id: $1.0${hwid}{Environment.NewLine}"
                + $"{DateTime.Now:s} [INFO] Plugin host started: ParentProcessId={Process.GetCurrentProcess().Id}{Environment.NewLine}");
            File.WriteAllText($"{_dataFolder}config.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<config>\n  <serverUrl>http://localhost:8080/resto</serverUrl>\n</config>\n");
            Write("INFO", "Initialized as V9 plugin");
            PluginContext.Operations = this;
            PluginContext.Notifications = this;
            PluginContext.Integration = this;
            PluginContext.Log = this;
            PluginContext.ShutdownHandler = reason =>
            {
                ShutdownReason = reason;
                Console.WriteLine($"[front] plugin shutdown: {reason}");
            };
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
            {
                var path = Path.Combine(_pluginFolder, new AssemblyName(args.Name).Name + ".dll");
                return File.Exists(path) ? Assembly.LoadFrom(path) : null;
            };
        }

        public List<(string Caption, Action<(IViewManager vm, IReceiptPrinter printer)> Callback)> Buttons { get; } = new();
        public List<string> Messages { get; } = new();
        public IViewManager ViewManager { get; set; } = new ConsoleViewManager(Console.In);
        public bool AllCafeSessionsClosed { get; set; }
        public string ShutdownReason { get; private set; }

        public IFrontPlugin LoadPlugin()
        {
            foreach (var file in Directory.GetFiles(_pluginFolder, "*.dll"))
            {
                Type type;
                try
                {
                    type = Assembly.LoadFrom(file).GetTypes().FirstOrDefault(x => typeof(IFrontPlugin).IsAssignableFrom(x) && !x.IsAbstract);
                }
                catch (ReflectionTypeLoadException)
                {
                    continue;
                }
                if (type != null)
                {
                    return (IFrontPlugin)Activator.CreateInstance(type);
                }
            }
            throw new InvalidOperationException($"No front plugin in '{_pluginFolder}'");
        }

        public void PressButton(int index)
        {
            Buttons[index].Callback((ViewManager, null));
        }

        public void CloseCafeSession()
        {
            AllCafeSessionsClosed = true;
            _cafeSessionClosing.OnNext((null, ViewManager));
        }

        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager vm, IReceiptPrinter printer)> callback)
        {
            var button = (caption, callback);
            Buttons.Add(button);
            return Disposable.Create(() => Buttons.Remove(button));
        }

        public void AddNotificationMessage(string message, string title) => ShowMessage("notification", message, title);
        public void AddWarningMessage(string message, string title) => ShowMessage("warning", message, title);
        public void AddErrorMessage(string message, string title) => ShowMessage("error", message, title);
        public bool IsAllCafeSessionsClosed() => AllCafeSessionsClosed;

        public Restaurant GetHostRestaurant() => new()
        {
            DepartmentId = new Guid("6d1a0b52-7c55-4f3e-9d0e-000000000001"),
            Name = "Demo restaurant",
            CrmId = 12345,
            LegalName = "Demo LLC",
            Currency = new Currency { ShortName = "RUB" },
            CompanyName = "Demo company",
            IikoUid = "demo-iiko-uid",
            DepartmentCode = "001"
        };

        public TerminalsGroup GetHostTerminalsGroup() => new() { Id = new Guid("6d1a0b52-7c55-4f3e-9d0e-000000000002"), Name = "Hall", ServiceMode = RestaurantServiceMode.TableService };
        public Terminal GetHostTerminal() => new() { Id = new Guid("6d1a0b52-7c55-4f3e-9d0e-000000000003"), Name = Environment.MachineName };
        public TerminalSettings GetHostTerminalSettings() => new() { IsMainTerminal = true, UICulture = CultureInfo.GetCultureInfo("ru-RU") };

        public IObservable<(IReceiptPrinter printer, IViewManager vm)> CafeSessionClosing => _cafeSessionClosing;

        public IReadOnlyList<string> GetSupportedApiVersions(bool includeCurrent) => new[] { "V8", "V9" };
        public string GetDataStorageDirectoryPath() => _dataFolder;
        public string GetApplicationVersion() => "9.0.0.0";

        public void Info(string message) => Write("INFO", message);
        public void InfoFormat(string format, params object[] args) => Write("INFO", string.Format(format, args));
        public void Warn(string message) => Write("WARN", message);
        public void WarnFormat(string format, params object[] args) => Write("WARN", string.Format(format, args));
        public void Error(string message) => Write("ERROR", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message} {exception}");
        public void ErrorFormat(string format, params object[] args) => Write("ERROR", string.Format(format, args));

        private void ShowMessage(string kind, string message, string title)
        {
            Messages.Add($"[{kind}] {title}: {message}");
            Console.WriteLine($"[front] {Messages.Last()}");
        }

        private void Write(string level, string message)
        {
            lock (_pluginLog)
            {
                File.AppendAllText(_pluginLog, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss,fff} [{level}] {message}{Environment.NewLine}");
            }
        }
    }

    public class ConsoleViewManager : IViewManager
    {
        private readonly TextReader _input;

        public ConsoleViewManager(TextReader input)
        {
            _input = input;
        }

        public void ShowOkPopup(string title, string message)
        {
            Console.WriteLine($"[popup] {title}: {message}");
        }

        public int ShowChooserPopup(string title, IReadOnlyList<string> items)
        {
            Console.WriteLine($"[chooser] {title}:");
            for (int i = 0; i < items.Count; i++)
            {
                Console.WriteLine($"  {i}. {items[i]}");
            }
            Console.Write("choose (empty to cancel)> ");
            return int.TryParse(_input.ReadLine(), out var choice) && choice >= 0 && choice < items.Count ? choice : -1;
        }
    }
}
