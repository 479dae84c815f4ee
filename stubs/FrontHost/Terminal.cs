// Part of the host stand-in (the point-of-sale front program is not to be had): one terminal, living in its own
// AppDomain, that loads the plug-ins and does the host's side of Brarovo.Front.Api for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Subjects;
using System.Reflection;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;
using Newtonsoft.Json;

namespace FrontHost
{
    [Serializable]
    public sealed class TerminalInfo : ITerminal, ITerminalsGroup
    {
        public TerminalInfo(Guid id, string name, TerminalInfo main)
        {
            Id = id;
            Name = name;
            MainTerminal = main ?? this;
        }

        public Guid Id { get; }
        public string Name { get; }
        public ITerminal MainTerminal { get; }
        public override string ToString() => Name;
    }

    public sealed class User : IUser
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, string> PublicExternalData { get; set; }
        IReadOnlyDictionary<string, string> IUser.PublicExternalData => PublicExternalData;
    }

    /// <summary>Reads the console's lines for every terminal, so that no two AppDomains buffer standard input.</summary>
    public class LineReader : MarshalByRefObject
    {
        private readonly TextReader input;

        public LineReader(TextReader input)
        {
            this.input = input;
        }

        public string ReadLine()
        {
            lock (input)
                return input.ReadLine();
        }

        public override object InitializeLifetimeService() => null;
    }

    public sealed class Terminal : MarshalByRefObject, IOperationService, ILog, IPluginIntegrationService, IViewManager, IReceiptPrinter
    {
        /// <summary>Notifications keep their last message for later subscribers; one set a terminal, that is an AppDomain.</summary>
        private static readonly Dictionary<string, ReplaySubject<string>> notifications = new Dictionary<string, ReplaySubject<string>>();

        private readonly TerminalInfo[] all;
        private readonly string runDir;
        private readonly LineReader input;
        private readonly object sync = new object();
        private readonly List<(string Caption, Action<(IViewManager, IReceiptPrinter)> Callback)> buttons = new List<(string, Action<(IViewManager, IReceiptPrinter)>)>();
        private readonly Dictionary<(int, string, string), Func<object, string, int, Guid, object>> operations = new Dictionary<(int, string, string), Func<object, string, int, Guid, object>>();
        private readonly List<IFrontPlugin> plugins = new List<IFrontPlugin>();
        private readonly HashSet<Assembly> stopped = new HashSet<Assembly>();
        private readonly List<string> output = new List<string>();
        private Terminal[] peers;

        public Terminal(TerminalInfo info, TerminalInfo[] all, string runDir, LineReader input)
        {
            Info = info;
            this.all = all;
            this.runDir = runDir;
            this.input = input;
            LogPath = Path.Combine(Directory.CreateDirectory(Path.Combine(runDir, info.Name)).FullName, "host.log");
            CloudApiClient.DataFile = Path.Combine(runDir, "cloud.json");
        }

        public TerminalInfo Info { get; }

        public string LogPath { get; }

        public override object InitializeLifetimeService() => null;

        public void SetPeers(Terminal[] terminals)
        {
            peers = terminals;
        }

        /// <summary>Creates each class of the named assemblies that implements IFrontPlugin, as the host does.</summary>
        public void LoadPlugins(string[] assemblyNames)
        {
            PluginContext.Initialize(this, this, this, Shutdown);
            foreach (var type in assemblyNames.Select(Assembly.Load).SelectMany(a => a.GetTypes())
                         .Where(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract))
            {
                try
                {
                    var plugin = (IFrontPlugin)Activator.CreateInstance(type);
                    if (stopped.Contains(type.Assembly))
                        plugin.Dispose();
                    else
                        plugins.Add(plugin);
                }
                catch (Exception e)
                {
                    Print($"plug-in {type.Name} failed to start: {(e.InnerException ?? e).Message}");
                    Write("ERROR", $"plug-in {type.Name} failed to start{Environment.NewLine}{e}");
                }
            }
        }

        public void UnloadPlugins()
        {
            foreach (var plugin in plugins)
                plugin.Dispose();
            plugins.Clear();
        }

        public string[] Buttons()
        {
            lock (sync)
                return buttons.Select(b => b.Caption).ToArray();
        }

        public void PressButton(int index)
        {
            Action<(IViewManager, IReceiptPrinter)> callback;
            lock (sync)
                callback = buttons[index].Callback;
            callback((this, this));
        }

        /// <summary>What this terminal has shown so far.</summary>
        public string[] Output()
        {
            lock (sync)
                return output.ToArray();
        }

        public void Publish(string notificationName, string message)
        {
            Notification(notificationName).OnNext(message);
        }

        public object Invoke(int moduleId, string serviceName, string operationName, object request, string callerName, int callerModuleId, Guid callerTerminalId)
        {
            Func<object, string, int, Guid, object> handler;
            lock (sync)
                if (!operations.TryGetValue((moduleId, serviceName, operationName), out handler))
                    throw new InvalidOperationException($"No external operation {serviceName}.{operationName} of module {moduleId} on terminal '{Info.Name}'.");
            return handler(request, callerName, callerModuleId, callerTerminalId);
        }

        private void Shutdown(Assembly plugin, string reason)
        {
            Print($"plug-in {plugin.GetName().Name} shut down: {reason}");
            stopped.Add(plugin);
            foreach (var running in plugins.Where(p => p.GetType().Assembly == plugin).ToList())
            {
                plugins.Remove(running);
                running.Dispose();
            }
        }

        private void Print(string text)
        {
            lock (sync)
                output.Add(text);
            Console.WriteLine($"[{Info.Name}] {text}");
        }

        private static ReplaySubject<string> Notification(string name)
        {
            lock (notifications)
            {
                if (!notifications.TryGetValue(name, out var subject))
                    notifications[name] = subject = new ReplaySubject<string>(1);
                return subject;
            }
        }

        private static PluginLicenseModuleIdAttribute ModuleOf(Assembly assembly)
        {
            return assembly.GetTypes().Select(t => t.GetCustomAttribute<PluginLicenseModuleIdAttribute>()).FirstOrDefault(a => a != null);
        }

        private IDisposable Remover(Action remove)
        {
            return Disposable.Create(() => { lock (sync) remove(); });
        }

        #region IOperationService
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback)
        {
            var button = (caption, callback);
            lock (sync)
                buttons.Add(button);
            return Remover(() => buttons.Remove(button));
        }

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest, string, int, Guid), TResponse> handler)
        {
            var key = (ModuleOf(handler.Method.DeclaringType.Assembly).ModuleId, serviceName, operationName);
            lock (sync)
                operations[key] = (request, name, moduleId, terminalId) => handler(((TRequest)request, name, moduleId, terminalId));
            return Remover(() => operations.Remove(key));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal)
        {
            var caller = Assembly.GetCallingAssembly();
            var target = peers.First(p => p.Info.Id == terminal.Id);
            return (TResponse)target.Invoke(moduleId, serviceName, operationName, request, caller.GetName().Name, ModuleOf(caller)?.ModuleId ?? 0, Info.Id);
        }

        public IReadOnlyList<ITerminal> GetTerminals() => all;

        public ITerminal GetHostTerminal() => Info;

        public ITerminalsGroup GetHostTerminalsGroup() => Info;

        public ITerminal GetTerminalById(Guid id) => TryGetTerminalById(id) ?? throw new ArgumentException($"Unknown terminal {id}.");

        public ITerminal TryGetTerminalById(Guid id) => all.FirstOrDefault(t => t.Id == id);

        public IReadOnlyList<IUser> GetUsers(bool includeDeleted)
        {
            return JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(Path.Combine(runDir, "users.json")));
        }

        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => Print($"NOTIFY {source}: {message}");

        public void AddWarningMessage(string message, string source, TimeSpan? timeout = null) => Print($"WARNING {source}: {message}");

        public void AddErrorMessage(string message, string source, TimeSpan? timeout = null) => Print($"ERROR {source}: {message}");

        public IObservable<string> GetExternalNotificationSubscription(string notificationName) => Notification(notificationName);
        #endregion

        #region ILog
        void ILog.Info(string message) => Write("INFO", message);

        void ILog.Warn(string message) => Write("WARN", message);

        void ILog.Error(string message) => Write("ERROR", message);

        void ILog.Error(string message, Exception exception) => Write("ERROR", message + Environment.NewLine + exception);

        private void Write(string level, string message)
        {
            lock (LogPath)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{Environment.NewLine}");
        }
        #endregion

        #region IPluginIntegrationService
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetConfigsDirectoryPath() => PluginDirectory(Assembly.GetCallingAssembly(), "config");

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetDataStorageDirectoryPath() => PluginDirectory(Assembly.GetCallingAssembly(), "data");

        private string PluginDirectory(Assembly plugin, string kind)
        {
            return Directory.CreateDirectory(Path.Combine(runDir, Info.Name, plugin.GetName().Name, kind)).FullName;
        }
        #endregion

        #region IViewManager
        public int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Default, string cancelText = null)
        {
            Print($"{title} (choose by number, empty line to dismiss):");
            for (var i = 0; i < items.Count; i++)
                Print($"  {i + 1}. {items[i]}");
            return int.TryParse(input.ReadLine(), out var chosen) && chosen >= 1 && chosen <= items.Count ? chosen - 1 : -1;
        }

        public T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem)
        {
            var index = ShowChooserPopup(title, items.Select(textSelector).ToList());
            return index < 0 ? default(T) : items[index];
        }

        public void ShowOkPopup(string title, string text) => Print($"POPUP {title}: {text}");

        public void ShowErrorPopup(string text) => Print($"ERROR POPUP: {text}");
        #endregion
    }
}
