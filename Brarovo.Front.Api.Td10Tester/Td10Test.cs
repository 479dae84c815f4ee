/*
 * A front-office plugin that adds one button to the plugins menu and uses it to send test commands
 * to a TD10Server external operation. On each click it pings every terminal to find the one
 * hosting that operation, asks the user which of six commands to send, serializes the request to
 * JSON and sends it to that terminal. The raw reply is shown in a popup and logged. The only
 * shared state is the subscription set, created in the constructor and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reactive.Disposables;

using Brarovo.Front.Api;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.UI;

using Td10ExternalRequestResponse;

using Newtonsoft.Json;

namespace Brarovo.Front.Api.Td10Tester
{
    /// <summary>
    /// Класс плагина
    /// </summary>
    [PluginLicenseModuleId(21053809)]
    public class Td10Test : IFrontPlugin
    {
        /// <summary>
        /// Holds the menu-button registration so that Dispose can release it.
        /// </summary>
        private readonly CompositeDisposable subscribtions;
        private const string PluginName = "Td10Test";

        #region Конструктор
        /// <summary>
        /// Конструктор
        /// </summary>
        public Td10Test()
        {
            // ServicePointManager settings are process-wide, so they also affect every other HTTP
            // client in the host process, and only connections opened after this point.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            subscribtions = new CompositeDisposable();
            try
            {
                // The handler runs on each button press and gets the host's view manager and
                // receipt printer; only the view manager is used.
                subscribtions.Add(PluginContext.Operations.AddButtonToPluginsMenu(PluginName, Td10TestButton));
            }
            catch (Exception e)
            {
                // A failed registration is only logged, so the plugin still loads but has no
                // button.
                PluginContext.Log.Error("Test plugin not started." + e.Message, e);
            }
        }

        /// <summary>
        /// Each press does its own terminal search, so the search's notifications and ping calls
        /// repeat on every click.
        /// </summary>
        private void Td10TestButton(ValueTuple<IViewManager, IReceiptPrinter> obj)
        {
            Td10ExternalRequest request = null;
            Td10ExternalResponse response = null;
            try
            {                
                // Any exception up to the send, including this missing-terminal one, reaches the
                // outer catch, which logs it and shows its message.
                ITerminal terminal = FindGeneralTerminal();
                if (terminal == null)
                {
                    throw new Exception("Не найден главный терминал");
                }

                List<string> menu = new List<string>
                {
                    "Синхронизация времени",
                    "Обновить пользователей на устройстве",
                    "Удалить пользователей на устройстве",
                    "Считать данные о пробивках на устройстве",
                    "Удалить данные о пробивках на устройстве",
                    "Ошибочная команда"
                };
                // Any result outside 0..5, such as a dismissed chooser, leaves request null and
                // ends the handler without sending anything.
                int choose = obj.Item1.ShowChooserPopup("Выберите меню", menu, -1, ButtonWidth.Wide, null);
                switch (choose)
                {
                    case 0:
                        request = new Td10ExternalRequest(EnumExternalCommand.SetDate);
                        break;
                    case 1:
                        request = new Td10ExternalRequest(EnumExternalCommand.RefreshUsers);
                        break;
                    case 2:
                        request = new Td10ExternalRequest(EnumExternalCommand.RemoveAllUsers);
                        break;
                    case 3:
                        request = new Td10ExternalRequest(EnumExternalCommand.ReadAllPunches);
                        break;
                    case 4:
                        request = new Td10ExternalRequest(EnumExternalCommand.RemoveAllPunches);
                        break;
                    case 5:
                        request = new Td10ExternalRequest(EnumExternalCommand.ErrorCommand);
                        break;
                }

                if (request == null)
                {
                    return;
                }

                // The JSON text is the payload, and the request's transaction id ties the send and
                // receive log lines together.
                string data = JsonConvert.SerializeObject(request);
                PluginContext.Log.Info($"Td10TestButton ({request.TransactionId}) :: Send message to {terminal.Name} / {terminal.Id} ()\n{data}");
                // Uses the same module id, plugin name and terminal as the ping, but the
                // ExternalRequest method, and returns the remote reply as a string.
                string result = PluginContext.Operations.CallExternalOperation<string, string>(21053809, "TD10Server", "ExternalRequest", data, terminal);
                PluginContext.Log.Info($"Td10TestButton ({request.TransactionId}) :: Receive message from {terminal.Name} / {terminal.Id} ()\n{result}");
                // An empty or null reply shows no popup, and response stays null for the final log
                // line.
                if (!string.IsNullOrEmpty(result))
                {
                    try
                    {
                        // A reply that is not valid JSON for this type lands in the inner catch,
                        // which shows the error without logging it, and response stays null.
                        response = JsonConvert.DeserializeObject<Td10ExternalResponse>(result);
                        // The popup shows the raw reply text; the deserialized object is used only
                        // in the last log line.
                        obj.Item1.ShowOkPopup(PluginName, result);
                    }
                    catch (Exception e)
                    {
                        obj.Item1.ShowErrorPopup(e.Message);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Td10TestButton :: " + e.Message, e);
                obj.Item1.ShowErrorPopup(e.Message);
            }
            // This runs on every path except the early return, including after errors, so
            // response may be null here.
            PluginContext.Log.Info($"Td10TestButton :: Received result from {response}");
        }

        /// <summary>
        /// Returns the first terminal, in the order GetTerminals gives, whose Ping reply is exactly
        /// "Pong" under a case-sensitive ordinal comparison, or null if none matches.
        /// </summary>
        private ITerminal FindGeneralTerminal()
        {
            ITerminal result = null;
            foreach (var terminal in PluginContext.Operations.GetTerminals())
            {
                try
                {
                    // A null reply makes Equals throw, and a ping that throws is caught below, so
                    // that terminal is logged as not found and the search moves on.
                    bool pingres = PluginContext.Operations.CallExternalOperation<string, string>(21053809, "TD10Server", "Ping", "Ping", terminal).Equals("Pong");
                    if (pingres)
                    {
                        PluginContext.Log.Info($"TD10Server action  found at terminal '{terminal.Name}' ({terminal.Id}).");
                        PluginContext.Operations.AddNotificationMessage($"TD10Server найден на терминале '{terminal.Name}' ({terminal.Id}).", PluginName, TimeSpan.FromSeconds(30));
                        result = terminal;
                        // Stopping here means terminals after the first match are never pinged.
                        break;
                    }
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"TD10Server action not found at terminal '{terminal.Name}' ({terminal.Id}). {e.Message}");
                }
            }

            // Besides returning null, this warns the user once, after every terminal has failed.
            if (result == null)
            {
                PluginContext.Operations.AddNotificationMessage("TD10Server action not found at terminals.", PluginName, TimeSpan.FromSeconds(30));
                PluginContext.Log.Error("TD10Server не найден.");
            }

            return result;
        }
        #endregion Конструктор

        #region IDispose
        /// <summary>
        /// Освобождение ресурсов плагина
        /// </summary>
        public void Dispose()
        {
            // Releasing the composite disposes the button registration added in the constructor.
            subscribtions.Dispose();
        }
        #endregion IDispose
    }
}
