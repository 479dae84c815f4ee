// Stand-in for the point-of-sale front program's plug-in API (the host is not to be had).
// It holds only the types and members that the two plug-ins call; the host stand-in implements them.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api
{
    /// <summary>A plug-in class: the host creates it and disposes it when the plug-in stops.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    /// <summary>The host's services as a plug-in sees them; the host sets them before it creates the plug-ins.</summary>
    public static class PluginContext
    {
        private static Action<Assembly, string> shutdown;

        public static IOperationService Operations { get; private set; }

        public static ILog Log { get; private set; }

        public static IPluginIntegrationService Integration { get; private set; }

        public static void Initialize(IOperationService operations, ILog log, IPluginIntegrationService integration, Action<Assembly, string> onShutdown)
        {
            Operations = operations;
            Log = log;
            Integration = integration;
            shutdown = onShutdown;
        }

        /// <summary>Asks the host to stop the calling plug-in.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Shutdown(string reason)
        {
            shutdown?.Invoke(Assembly.GetCallingAssembly(), reason);
        }
    }

    public interface ILog
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
        void Error(string message, Exception exception);
    }

    public interface IPluginIntegrationService
    {
        string GetConfigsDirectoryPath();
        string GetDataStorageDirectoryPath();
    }

    public interface IOperationService
    {
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager, IReceiptPrinter)> callback);

        /// <summary>The handler gets the request, the caller's plug-in name, the caller's module id and the calling terminal id.</summary>
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest, string, int, Guid), TResponse> handler);

        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal);

        IReadOnlyList<ITerminal> GetTerminals();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        ITerminal GetTerminalById(Guid id);
        /// <summary>Null when the terminal is unknown.</summary>
        ITerminal TryGetTerminalById(Guid id);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);

        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        void AddWarningMessage(string message, string source, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string source, TimeSpan? timeout = null);

        IObservable<string> GetExternalNotificationSubscription(string notificationName);
    }
}

namespace Brarovo.Front.Api.Attributes
{
    /// <summary>The licence module id of a plug-in class.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId)
        {
            ModuleId = moduleId;
        }

        public int ModuleId { get; }
    }
}

namespace Brarovo.Front.Api.Data.Organization
{
    public interface ITerminal
    {
        Guid Id { get; }
        string Name { get; }
    }

    public interface ITerminalsGroup
    {
        ITerminal MainTerminal { get; }
    }
}

namespace Brarovo.Front.Api.Data.Security
{
    public interface IUser
    {
        Guid Id { get; }
        string Name { get; }
        IReadOnlyDictionary<string, string> PublicExternalData { get; }
    }
}

namespace Brarovo.Front.Api.UI
{
    public enum ButtonWidth
    {
        Default,
        Wide
    }

    public interface IReceiptPrinter
    {
    }

    public interface IViewManager
    {
        /// <summary>Returns the chosen index, or -1 when the popup is dismissed.</summary>
        int ShowChooserPopup(string title, IReadOnlyList<string> items, int selectedIndex = -1, ButtonWidth buttonWidth = ButtonWidth.Default, string cancelText = null);

        /// <summary>Returns the chosen item, or default when the popup is dismissed.</summary>
        T ShowChooserPopup<T>(string title, IReadOnlyList<T> items, Func<T, string> textSelector, T selectedItem);

        void ShowOkPopup(string title, string text);
        void ShowErrorPopup(string text);
    }
}
