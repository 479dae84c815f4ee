/*
 * Runs a plugin that keeps a time-recorder device's employee list and punch records in step with
 * the host's users and a cloud API. On the group's main terminal, the constructor builds a Worker
 * for the device and a periodic Timer whose Td10Worker handler calls PunchesAction, and it
 * registers external operations for other terminals to call. On any other terminal it only
 * registers a NotifyMessage receiver, and the menu forwards user syncs to the main terminal.
 * PunchesAction gathers punches through ReadAllPunches, which maps card ids to user ids via
 * userList, posts them to the cloud and spools unsent ones to a JSON file. RefreshUserList diffs
 * the saved user list against host users and applies the changes to the device between Lock and
 * Unlock. Every registration, the worker and the timer are pushed onto subscribtions, which
 * Dispose releases.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Timers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Brarovo.Front.Api.Attributes;
using Brarovo.Front.Api.CloudApi.Client;
using Brarovo.Front.Api.Data.Organization;
using Brarovo.Front.Api.Data.Security;
using Brarovo.Front.Api.Extensions;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.ExternalOperationDtos;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Models;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Properties;
using Brarovo.Front.Api.UI;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    /// <summary>
    /// The module id given here is the same number passed as the first argument of each
    /// CallExternalOperation call in this class.
    /// </summary>
    [PluginLicenseModuleId(21053809)]
    public sealed class TimeRecorderTd10 : IFrontPlugin, IDisposable, INotifyPropertyChanged
    {
        /// <summary>
        /// One client serves the punch upload, the open-attendance fetch and the service factory
        /// registered in the constructor.
        /// </summary>
        private readonly CloudApiClient cloudClient = new CloudApiClient();

        /// <summary>
        /// Endpoint paths used through cloudClient: PunchesAction posts the gathered turnouts to
        /// SaveClockDataCommand, and GetPunchesFromBraratroWeb reads open records from
        /// GetOpenCommand.
        /// </summary>
        private readonly string SaveClockDataCommand = "/api/internal/clock-in/save-clock-data";
        private readonly string GetOpenCommand = "/api/internal/attendance/get-open";

        /// <summary>
        /// Идентификатор лицензии на модуль интеграции с braratroCloud
        /// </summary>
        private const int BraratroCloudConnectorLicense = 21035801;
        
        /// <summary>
        /// Created only on the main terminal; on any other terminal it stays null.
        /// </summary>
        private Worker worker;
        public static Worker WorkerStatic;
        
        /// <summary>
        /// Holds the worker, the timer and every registration so Dispose can release them. A Stack
        /// enumerates the last pushed item first, so disposal runs in reverse order of creation.
        /// </summary>
        private Stack<IDisposable> subscribtions = new Stack<IDisposable>();

        /// <summary>
        /// признак главного терминала сервера
        /// </summary>
        internal static bool IsMainTerminal;

        /// <summary>
        /// Exists only on the main terminal. It is readonly, yet the constructor passes it by ref
        /// to the cloud service factory, which the language allows inside a constructor.
        /// </summary>
        private readonly Timer Td10Timer;
        /// <summary>
        /// Raised while Td10Worker runs a timed pass. It is volatile so that
        /// ExternalRequestOperation and the menu handlers can read it from other threads without
        /// taking lockTimer before they touch the device.
        /// </summary>
        public static volatile bool Td10TimerRunning;
        /// <summary>
        /// Serialises PunchesAction between the timer handler and manual or remote requests, so two
        /// passes never read and upload the device at the same moment.
        /// </summary>
        private readonly object lockTimer = new object();
        /// <summary>
        /// Backing value for Td10TimerEnabled; it starts true and stays that way on terminals that
        /// have no timer.
        /// </summary>
        private bool td10TimerEnabled = true;
        public bool Td10TimerEnabled
        {
            get => td10TimerEnabled;
            // Pausing or resuming only flips Timer.Enabled, so a pass already inside Td10Worker
            // runs to its end. On a terminal with no timer, only the field and the change notice
            // are updated and nothing is logged.
            set
            {
                td10TimerEnabled = value;
                if (Td10Timer != null)
                {
                    Td10Timer.Enabled = td10TimerEnabled;
                    PluginContext.Log.Warn($"Td10Timer :: '{(value ? "Started" : "Paused")}'.");
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Label selector for ShowChooserPopup, so menu items are shown by their Name.
        /// </summary>
        private readonly Func<PluginMenu, string> menuSelectPluginMenu = item => item.Name;

        /// <summary>
        /// Spool file for punches that could not be uploaded; the path is rebuilt from the plugin's
        /// storage directory on each access.
        /// </summary>
        private string oldPunchesFile => Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "olddata.json");

        #region Variables From Storage
        /// <summary>
        /// Copy of the users last written to the device, pairing each card number with a user id.
        /// GetGuidByCardId and GetPunchesFromBraratroWeb read it, and RefreshUserList reloads it
        /// and then replaces it with the saved fresh list.
        /// </summary>
        private List<UserListStorage> userList;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        public IObserver<string> Test { get; set; }

        /// <summary>
        /// CallerMemberName fills prop with the caller's member name, so the Td10TimerEnabled
        /// setter raises the event for that property without naming it.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string prop = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        public TimeRecorderTd10()
        {
            // A disabled plugin shuts down before anything is registered, leaving subscribtions
            // empty.
            if (!Settings.Default.is_enabled)
            {
                PluginContext.Shutdown("Plugin shutdown. is_enabled not active.");
                return;
            }

            // The host group must name a main terminal. Comparing its id with this terminal's id
            // decides which role this instance takes.
            var group = PluginContext.Operations.GetHostTerminalsGroup();
            var me = PluginContext.Operations.GetHostTerminal();
            if (group?.MainTerminal == null)
            {
                PluginContext.Shutdown("Plugin shutdown. Main terminal should be configure in backOffice!");
                return;
            }
            // IsMainTerminal is static and is only ever set to true in this class, never back to
            // false.
            if (group.MainTerminal.Id == me.Id)
                IsMainTerminal = true;

            // These ServicePointManager settings are process-wide for .NET web requests: TLS 1.2
            // as the protocol and the Expect: 100-continue handshake switched on.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            // Non-main terminals only receive messages here. The main terminal's RefreshUserList
            // reports progress to them through SendMessage, which calls this NotifyMessage
            // operation.
            if (!IsMainTerminal)
            {
                var message = $"{PluginContext.Operations.GetHostTerminal().Name} не является главным терминалом в группе.";
                PluginContext.Log.Warn(message);
                PluginContext.Operations.AddWarningMessage(message, "Time Recorder");
                //регистрация внешней операции для подключения TD10Server(MainTerminal) к TD10Client(LocalTerminal)
                subscribtions.Push(PluginContext.Operations.RegisterExternalOperation<NotifyMessageResponse, string>("TD10Client", "NotifyMessage",
                    NotifyMessageOperation));
            }

            // The menu button is added on every terminal; AddButtonToPluginsMenu decides per item
            // whether to act locally or to forward the request to the main terminal.
            PluginContext.Log.Info("Starting Time Recorder plugin.");
            subscribtions
                .Push(PluginContext.Operations.AddButtonToPluginsMenu("Time Recorder",
                    AddButtonToPluginsMenu));

            // The saved list from the last successful sync is loaded before RefreshUserList,
            // because GetGuidByCardId and GetPunchesFromBraratroWeb need it even when the timer runs
            // first.
            userList = PluginHelpers.LoadFromUserStorage();

            // The device worker, the timer, the cloud factory and the server-side operations exist
            // only on the main terminal.
            if (IsMainTerminal)
            {
                // The worker is pushed first among the main-terminal items, so Dispose releases it
                // after the timer and the operations.
                worker = new Worker();
                subscribtions.Push(worker);

                //обнуляем дату и время сразу, т.к. не видели таймера
                worker.SetDateTime();

                // Created disabled and turned on through Td10TimerEnabled, either at the end of
                // RefreshUserList or right after it. The interval is given in milliseconds from a
                // seconds setting, so 30 seconds becomes 30000.
                Td10Timer = new Timer
                {
                    AutoReset = true,
                    Enabled = false,
                    Interval = Settings.Default.Td10RequestTimeoutSec * 1000   //Раз в n секунд
                };
                // Elapsed is raised on a thread-pool thread, so a tick can arrive while a slow
                // pass is still running; Td10Worker queues such ticks on lockTimer.
                Td10Timer.Elapsed += Td10Worker;
                subscribtions.Push(Td10Timer);
                // The factory receives the worker and the timer by ref; its registration is
                // disposed together with the rest.
                subscribtions.Push(cloudClient.AddServiceFactory(new TimeRecorderCloudServiceFactory(ref worker, ref Td10Timer)));

                //регистрация внешней операции для получения статуса open/close гк
                subscribtions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(this.GetType().Namespace, "FiscalState", FiscalStateNotify));

                //регистрация внешней операции для подключения TD10Server(MainTerminal) к TD10Client (LocalTerminal)
                subscribtions.Push(PluginContext.Operations.RegisterExternalOperation<NotifyMessageRequest, string>("TD10Server", "RefreshUserList", RefreshUserListOperation));

                // Ping always answers 'Pong', and FindGeneralTerminal on other terminals relies on
                // that reply to locate this terminal.
                subscribtions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("TD10Server", "Ping", PingOperation));

                // ExternalRequest takes a JSON object with trans_id and command and returns a JSON
                // result; ExternalRequestOperation handles it.
                subscribtions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>("TD10Server", "ExternalRequest", ExternalRequestOperation));

                // First sync of device users. It pauses the timer while it runs and switches it on
                // again when it succeeds.
                RefreshUserList();

                // Switches the timer on even when RefreshUserList failed, because on failure
                // RefreshUserList leaves its own re-enable step undone.
                Td10TimerEnabled = true;
            }

            PluginContext.Log.Info("Time Recorder plugin started.");
        }

        /// <summary>
        /// Receiver on non-main terminals. The tuple holds the payload, two caller values that are
        /// only logged, and the calling terminal's id; the text is shown at the level chosen by
        /// MessageType and the reply is 'OK'.
        /// </summary>
        private string NotifyMessageOperation((NotifyMessageResponse, string, int, Guid) obj)
        {
            PluginContext.Log.Info($"PingOperation :: Receive message from {obj.Item2} / {obj.Item3} / {PluginContext.Operations.GetTerminalById(obj.Item4)} ({obj.Item4})");
            PluginContext.Log.Info($"{obj.Item1}");
            ShowMessage(obj.Item1.Message, obj.Item1.MessageType);
            return "OK";
        }

        #region Ping+

        /// <summary>
        /// Pings each known terminal in turn and returns the first one that answers 'Pong', or null
        /// together with a notice when none does. A terminal without the operation throws; that is
        /// logged and the loop moves on, and the break after the try stops at the first match.
        /// </summary>
        private ITerminal FindGeneralTerminal()
        {
            ITerminal notifyTerminal = null;
            foreach (var terminal in PluginContext.Operations.GetTerminals())
            {
                try
                {
                    var result = PluginContext.Operations.CallExternalOperation<string, string>(21053809, "TD10Server", "Ping", "Ping", terminal);
                    if (!result.Equals("Pong"))
                    {
                        continue;
                    }
                    
                    PluginContext.Log.Info($"TD10Server action  found at terminal '{terminal.Name}' ({terminal.Id}).");
                    PluginContext.Operations.AddNotificationMessage($"TD10Server найден на терминале '{terminal.Name}' ({terminal.Id}).", "Time Recorder",
                        TimeSpan.FromSeconds(30));
                    notifyTerminal = terminal;
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"TD10Server action not found at terminal '{terminal.Name}' ({terminal.Id}). {e.Message}");
                }
                if (notifyTerminal != null)
                    break;
            }

            if (notifyTerminal == null)
            {
                PluginContext.Operations.AddNotificationMessage("TD10Server action not found at terminals.", "Time Recorder",
                    TimeSpan.FromSeconds(30));
                PluginContext.Log.Error("TD10Server не найден.");
            }

            return notifyTerminal;
        }

        /// <summary>
        /// Server side of FindGeneralTerminal's probe: the payload is only logged and the reply is
        /// the fixed string 'Pong'.
        /// </summary>
        private string PingOperation((string, string, int, Guid) obj)
        {
            var terminal = PluginContext.Operations.GetTerminalById(obj.Item4);
            PluginContext.Log.Info($"PingOperation :: Receive message from {obj.Item2} / {obj.Item3} / {terminal.Name} ({obj.Item4})");
            PluginContext.Log.Info(obj.Item1 ?? "");
            return "Pong";
        }

        /// <summary>
        /// Runs one device command named in a JSON request and answers with a serialized
        /// Td10ExternalResponse: Result 'OK', or 'ERROR' with the exception text, plus trans_id
        /// once it has been read. Bad JSON, missing fields, a busy timer and device errors are all
        /// raised as exceptions inside the outer try, so they all end in that single error reply.
        /// For example, a valid request with trans_id '7' and a known command while the timer is
        /// idle yields Result 'OK' and TransactionId '7'.
        /// </summary>
        private string ExternalRequestOperation((string, string, int, Guid) obj)
        {
            var terminal = PluginContext.Operations.GetTerminalById(obj.Item4);
            PluginContext.Log.Info($"ExternalRequestOperation :: Receive message from {obj.Item2} / {obj.Item3} / {terminal.Name} ({obj.Item4})\n{obj.Item1}");
            
            // Declared outside the try so the catch can still report trans_id and the command;
            // they stay null and Unknown when the request fails before they are read.
            Td10ExternalRequestResponse.Td10ExternalResponse td10ExternalResponse = null;

            string _transId = null;
            Td10ExternalRequestResponse.EnumExternalCommand _command = Td10ExternalRequestResponse.EnumExternalCommand.Unknown;
            
            try
            {
                JObject jRequest = null;
                // Parse errors are logged with their own detail, and the caller gets a fixed
                // message instead.
                try
                {
                    jRequest = JObject.Parse(obj.Item1);
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error($"ExternalRequestOperation :: {e.Message}");
                    throw new Exception("Не распознан или отсутствует входящий запрос");
                }
                // A missing trans_id throws before _transId is set, so that error reply carries a
                // null TransactionId.
                var trans_id = jRequest.GetValue("trans_id")?.ToObject<string>();
                if (trans_id == null)
                {
                    throw new Exception("Нет trans_id");
                }

                _transId = trans_id;

                // A missing command token throws here before ToObject runs; otherwise Json.NET
                // converts the token to the enum.
                _command = (jRequest.GetValue("command") ?? throw new Exception("Не распознана или отсутствует входящая команда"))
                    .ToObject<Td10ExternalRequestResponse.EnumExternalCommand>();

                PluginContext.Log.Info($"ExternalRequestOperation ({_transId}):: Command : '{PluginHelpers.GetEnumMemberValue(_command)}'. started.");

                ErrorResponse errorResponse = null;
                // Commands are refused while a timer pass runs, so two flows never talk to the
                // device at once. This check is not under the timer lock, so a pass can still
                // start right after it; the punch pass below takes that lock and waits for it.
                if (!Td10TimerRunning)
                {
                    switch (_command)
                    {
                        case Td10ExternalRequestResponse.EnumExternalCommand.SetDate:
                            errorResponse = worker.SetDateTime();
                            break;
                        // This command means a full upload pass, and it takes lockTimer just as
                        // the timer's pass does.
                        case Td10ExternalRequestResponse.EnumExternalCommand.ReadAllPunches:
                            lock (lockTimer)
                                PunchesAction();
                            break;
                        case Td10ExternalRequestResponse.EnumExternalCommand.RemoveAllPunches:
                            errorResponse = worker.DeleteAllPunches();
                            break;
                        // The stored user list is cleared only when the device reports no error
                        // for the wipe.
                        case Td10ExternalRequestResponse.EnumExternalCommand.RemoveAllUsers:
                            errorResponse = worker.DeleteAllEmployee();
                            if (errorResponse == null)
                                PluginHelpers.CleanUserList();
                            break;
                        // RefreshUserList reports its own detailed errors through SendMessage with
                        // no notify terminal, so here a false result only becomes the generic
                        // failure text.
                        case Td10ExternalRequestResponse.EnumExternalCommand.RefreshUsers:
                            if (!RefreshUserList())
                                throw new Exception("Операция обновления пользователей не выполнена");
                            break;
                        default:
                            throw new Exception("Не распознана или отсутствует входящая команда");
                    }
                }
                else
                    throw new Exception("Идет обработка пробивок по таймеру. Повторите запрос ещё раз.");

                // A device error from SetDateTime, DeleteAllPunches or DeleteAllEmployee becomes
                // the ERROR reply, carrying the device's code and text.
                if (errorResponse != null)
                    throw new Exception($"Ошибка от TR ({errorResponse.ErrorCode}) {errorResponse.ErrorMessage}");

                PluginContext.Log.Info($"ExternalRequestOperation  ({_transId}) :: '{PluginHelpers.GetEnumMemberValue(_command)}' finished.");

                td10ExternalResponse = new Td10ExternalRequestResponse.Td10ExternalResponse
                {
                    Result = "OK",
                    Message = $"Operation '{PluginHelpers.GetEnumMemberValue(_command)}' completed.",
                    TransactionId = _transId
                };
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"ExternalRequestOperation  ({_transId}) :: '{PluginHelpers.GetEnumMemberValue(_command)}'  {e.Message}");
                td10ExternalResponse = new Td10ExternalRequestResponse.Td10ExternalResponse
                {
                    Result = "ERROR",
                    Message = e.Message,
                    TransactionId = _transId
                };
            }

            // Serialized once and used for both the log line and the return value.
            var jsonResult = JsonConvert.SerializeObject(td10ExternalResponse);
            PluginContext.Log.Info($"ExternalRequestOperation ({_transId}) :: Send message to {obj.Item2} / {obj.Item3} / " +
                                   $"{PluginContext.Operations.GetTerminalById(obj.Item4).Name} ({obj.Item4})\n{jsonResult}");
            return jsonResult;
        }

        /// <summary>
        /// Called from a non-main terminal's menu. The request carries that terminal's id, so
        /// RefreshUserList sends each progress and error message back there through SendMessage.
        /// The reply is 'OK' or 'failed'.
        /// </summary>
        private string RefreshUserListOperation((NotifyMessageRequest, string, int, Guid) obj)
        {
            var terminal = PluginContext.Operations.TryGetTerminalById(obj.Item1.TerminalId);
            PluginContext.Log.Info(
                $"RefreshUserListOperation :: Receive message from {obj.Item2} / {obj.Item3} / {terminal.Name} ({obj.Item4})");
            PluginContext.Log.Info($"{obj.Item1}");
            return !RefreshUserList(terminal) ? "failed" : "OK";
        }

        #endregion

        #region Go to API

        /// <summary>
        /// Handles a JSON state notice with a type field: 'open' runs the full start sequence and
        /// any other value is only logged. The open sequence pauses the timer, uploads pending
        /// punches and writes the server's open attendance back onto the device. It then re-reads
        /// the device, saving IN punches with a known card to storage and deleting INBREAK and
        /// INOUT punches. Finally storage is trimmed with the current time, users are resynced, the
        /// timer is resumed and the reply is '{}'.
        /// </summary>
        private string FiscalStateNotify((string, string, int, Guid) ctx)
        {
            PluginContext.Log.Info($"FiscalStateNotify :: {ctx.Item2} ({ctx.Item3}) / {ctx.Item4}");
            PluginHelpers.Debug(PluginContext.Log, "FiscalStateNotify :: Request :\n" + ctx.Item1);
            var request = JsonConvert.DeserializeObject<StateRequest>(ctx.Item1);
            if (request.type.Equals("open"))
            {
                PluginContext.Log.Info("FiscalStateNotify.Open :: started.");
                // The timer is paused first so no timed pass runs between the steps below, and
                // taking the lock also waits for a pass that is already running.
                Td10TimerEnabled = false;

                lock (lockTimer)
                    PunchesAction();

                // Writes server-side open attendance back onto the device before the re-read
                // below, so those records are among the punches that are kept or deleted next.
                GetPunchesFromBraratroWeb();

                List<NotifyTurnout> turnouts = new List<NotifyTurnout>();
                PluginContext.Log.Info("FiscalStateNotify.ReadAllPunches");
                // A device error here skips the whole punch block silently, while the storage
                // clean-up and the user sync below still run.
                var (punches, errorResponse) = worker.ReadAllPunches();
                if (errorResponse == null)
                {
                    if (punches != null)
                    {
                        PluginContext.Log.Info("FiscalStateNotify.Open :: Punches exist. Starting preparing...");
                        PluginHelpers.Debug(PluginContext.Log, punches.ToList());
                        // Lock and Unlock bracket the per-punch deletions, as they bracket the
                        // device edits in RefreshUserList.
                        worker.Lock();
                        var deleted = 0;
                        foreach (var punch in punches.ToList())
                        {
                            DateTime? stateTime;
                            switch (punch.State)
                            {
                                case EnumStampIndexState.IN:
                                    // A card that is non-numeric or unknown gives no user id, so
                                    // the punch is skipped and stays on the device.
                                    var guid = GetGuidByCardId(punch.CardId);
                                    if (!guid.HasValue)
                                    {
                                        PluginContext.Log.Error($"FiscalStateNotify.Open :: Card '{punch.CardId}' not configured in braratroWeb. Skipped.");
                                        break;
                                    }
                                    // A punch whose In time cannot be read is also skipped and
                                    // left on the device.
                                    stateTime = punch.In.GetDateTime();
                                    if (!stateTime.HasValue) break;

                                    turnouts.Add(new NotifyTurnout
                                    {
                                        Id = punch.UniqueId,
                                        CardId = punch.CardId,
                                        UserId = guid.Value,
                                        State = punch.State,
                                        StateTime = stateTime.Value
                                    });
                                    break;
                                // Break and completed punches are removed from the device one by
                                // one; the count is logged after the loop.
                                case EnumStampIndexState.INBREAK:
                                case EnumStampIndexState.INOUT:
                                    worker.DeletePunch(punch.UniqueId);
                                    deleted++;
                                    break;
                            }
                        }
                        // Saved after the loop even when no IN punch qualified.
                        PluginHelpers.SaveInStorage(turnouts);
                        worker.Unlock();
                        PluginContext.Log.Info($"FiscalStateNotify.Open :: Deleted {deleted} punche(s) with state INBREAK and INOUT.");
                    }
                    else
                        PluginContext.Log.Info($"FiscalStateNotify.Open :: No punches exist.");
                }

                // Runs whether or not the device read above succeeded.
                PluginHelpers.CleanStorageOnClose(DateTime.Now);
                PluginContext.Log.Info($"FiscalStateNotify.Open :: CleanStorageOnClose.");

                RefreshUserList();
                PluginContext.Log.Info($"FiscalStateNotify.Open :: RefreshUserList.");

                PluginContext.Log.Info($"FiscalStateNotify.Open :: GetPunchesFromBraratroWeb.");
                // Resumes the timer even if RefreshUserList failed. On success RefreshUserList has
                // already resumed it, so this call is then only a repeat.
                Td10TimerEnabled = true;
                PluginContext.Log.Info("FiscalStateNotify.Open :: finished.");
            }
            else
            {
                PluginContext.Log.Info("FiscalStateNotify.Close :: started.");
                PluginContext.Log.Info("FiscalStateNotify.Close :: finished.");
            }
            PluginContext.Log.Info("FiscalStateNotify :: completed.");
            return "{}";
        }

        /// <summary>
        /// Maps the level to a host popup and the matching log level: a 30-second notice for INFO,
        /// an error message with no timeout for ERROR and a 60-second warning for WARN. Any other
        /// value does nothing.
        /// </summary>
        private void ShowMessage(string message, EnumNotifyMessageType messageType)
        {
            switch (messageType)
            {
                case EnumNotifyMessageType.INFO:
                    PluginContext.Operations.AddNotificationMessage(message, "Time Recorder",
                        TimeSpan.FromSeconds(30));
                    PluginContext.Log.Info(message);
                    return;
                case EnumNotifyMessageType.ERROR:
                    PluginContext.Operations.AddErrorMessage(message, "Time Recorder");
                    PluginContext.Log.Error(message);
                    return;
                case EnumNotifyMessageType.WARN:
                    PluginContext.Operations.AddWarningMessage(message, "Time Recorder",
                        TimeSpan.FromSeconds(60));
                    PluginContext.Log.Warn(message);
                    break;
            }
        }

        /// <summary>
        /// With no notify terminal the message is shown on this terminal; otherwise it goes to that
        /// terminal's NotifyMessage operation, and a failed call is only logged. In both cases the
        /// text is logged once more at its own level.
        /// </summary>
        private void SendMessage(ITerminal notifyTerminal, string message, EnumNotifyMessageType messageType)
        {
            if (notifyTerminal == null)
                ShowMessage(message, messageType);
            else
            {
                try
                {
                    PluginContext.Log.Info($"SendMessage :: Send request to {notifyTerminal.Name} ({notifyTerminal.Id}) ...");
                    var response = PluginContext.Operations.CallExternalOperation<NotifyMessageResponse, string>(21053809,
                        "TD10Client", "NotifyMessage", new NotifyMessageResponse { Message = message, MessageType = messageType}, notifyTerminal);
                    PluginContext.Log.Info($"SendMessage :: Response from {notifyTerminal.Name} ({notifyTerminal.Id}) : {response}");
                }
                catch (Exception)
                {
                    PluginContext.Log.Info($"SendMessage :: Send to {notifyTerminal.Name} ({notifyTerminal.Id}) : failed");
                }
            }

            if (messageType == EnumNotifyMessageType.INFO)
                PluginContext.Log.Info($"SendMessage :: {message}.");
            if (messageType == EnumNotifyMessageType.ERROR)
                PluginContext.Log.Error($"SendMessage :: {message}.");
            if (messageType == EnumNotifyMessageType.WARN)
                PluginContext.Log.Warn($"SendMessage :: {message}.");
        }

        /// <summary>
        /// Обновить список пользователей в Турникете 
        /// (ранее лежал в шаблонах, теперь лежит в хранилище плагина)
        /// </summary>
        /// <param name="notifyTerminal">терминал, на котором запустили команду удаленно (null - локальный терминал)</param>
        private bool RefreshUserList(ITerminal notifyTerminal = null)
        {
            // Becomes true only after the device edits, Unlock and the storage save have all
            // succeeded. Any exception lands in the catch, which reports through SendMessage and
            // returns false; in that case the timer stays paused, and the constructor and
            // FiscalStateNotify switch it back on afterwards.
            var success = false;
            try
            {
                PluginHelpers.Debug(PluginContext.Log, "RefreshUserList :: started.");

                // Checked before anything changes, so a disconnected device leaves the timer, the
                // device and storage untouched.
                if (!worker.IsConnected)
                    throw new Exception("Операция обновления пользователей не выполнена. Нет связи с устройством считывания. Проверьте соедниенение и повторите попытку");

                // Paused so that a timed pass does not read punches while users are being
                // rewritten.
                if (IsMainTerminal) Td10TimerEnabled = false;


                #region Сравнение списка пользователей

                //загружаем сохраненный список пользователей последней успешной синхронизации
                userList = PluginHelpers.LoadFromUserStorage();

                //формируем список пользователей ресто с id и card
                var braratroWebUserList = new List<UserListStorage>();
                // Each host user with a BADGE_NUMBER entry in PublicExternalData becomes a
                // candidate. Users without the entry, with an unconvertible value or with a value
                // outside 1 to 999 are logged and left out, so they are absent from the list
                // compared below.
                foreach (var user in PluginContext.Operations.GetUsers(false))
                {
                    if (user.PublicExternalData == null)
                    {
                        PluginContext.Log.Error($"RefreshUserList :: User '{user.Name}' hasn't PublicExternalData field.");
                        continue;
                    }
                    try
                    {
                        if (user.PublicExternalData.TryGetValue("BADGE_NUMBER", out string badgeNumber))
                        {
                            if (string.IsNullOrEmpty(badgeNumber) && (badgeNumber ?? string.Empty).All(char.IsDigit))
                            {
                                PluginContext.Log.Error($"RefreshUserList :: User '{user.Name}' hasn't valid format of cardId '{badgeNumber ?? string.Empty}'");
                                continue;
                            }

                            // Convert.ToInt32 throws on non-numeric or overflowing text, and the
                            // catch below turns that into a skip. A null badge converts to 0 and
                            // fails the range check. For example '042' gives 42 and is kept, while
                            // '1000' is rejected.
                            var converted = Convert.ToInt32(badgeNumber);
                            if (converted < 1 ||
                                converted > 999)
                            {
                                PluginContext.Log.Error($"RefreshUserList :: User '{user.Name}' badge number {converted} (invalid) should be more than 0 or less than 1000");
                                continue;
                            }

                            // Empty names are stored as the literal text 'null'.
                            braratroWebUserList.Add(new UserListStorage
                            {
                                Id = user.Id,
                                Name = string.IsNullOrEmpty(user.Name) ? "null" : user.Name,
                                Card = converted
                            });

                            PluginContext.Log.Info($"RefreshUserList :: User '{(string.IsNullOrEmpty(user.Name) ? "null" : user.Name)}' ({user.Id}) added with cardId  '{badgeNumber ?? string.Empty}'");
                        }
                        else
                        {
                            PluginContext.Log.Error($"RefreshUserList :: User '{(string.IsNullOrEmpty(user.Name) ? "null" : user.Name)}' hasn't valid format of cardId (is empty)");
                            continue;
                        }
                    }
                    catch (Exception e)
                    {
                        PluginContext.Log.Error($"RefreshUserList :: User '{(string.IsNullOrEmpty(user.Name) ? "null" : user.Name)}' error '{e.Message}'", e);
                        continue;
                    }
                }

                //Составляем новый список из различий
                var changesList = new ChangesTracker<UserListStorage, UserListStorage>(userList, braratroWebUserList, AreEquals);

                PluginHelpers.Debug(PluginContext.Log, "ChangesTracker : userList");
                PluginHelpers.Debug(PluginContext.Log, userList);
                PluginHelpers.Debug(PluginContext.Log, "ChangesTracker : braratroWebUserList");
                PluginHelpers.Debug(PluginContext.Log, braratroWebUserList);
                PluginHelpers.Debug(PluginContext.Log, "ChangesTracker : changesList");
                PluginHelpers.Debug(PluginContext.Log, changesList);

                #endregion

                // Lock must succeed before any device edit; if it fails, the method aborts with
                // storage unchanged and the timer still paused.
                if (!worker.Lock())
                    throw new Exception("Операция обновления пользователей не выполнена. Нет связи с устройством считывания. Проверьте соедниенение и повторите попытку");

                #region Корректировка списка пользователей на устройстве
                // Updated users are first deleted by their old card and name and then written with
                // their new values, so a card change does not leave the old card on the device.
                if (changesList.UpdatedItemsOld != null && changesList.UpdatedItemsOld.Any())
                {
                    //удаляем
                    PluginHelpers.Debug(PluginContext.Log, "RefreshUserList (update):: delete from device...");
                    foreach (var updatedItem in changesList.UpdatedItemsOld)
                    {

                        // A failed delete is reported to the notify terminal but does not stop the
                        // loop.
                        if (worker.DeleteEmployee(Convert.ToInt32(updatedItem.Card), updatedItem.Name))
                            SendMessage(notifyTerminal, $"Удалены данные пользователя '{updatedItem.Name}' карта ({updatedItem.Card}).", EnumNotifyMessageType.INFO);
                        else
                            SendMessage(notifyTerminal, $"Не удалены данные пользователя '{updatedItem.Name}' карта ({updatedItem.Card}).", EnumNotifyMessageType.ERROR);
                    }
                }
                if (changesList.UpdatedItems != null && changesList.UpdatedItems.Any())
                {
                    //обновляем            
                    PluginHelpers.Debug(PluginContext.Log, "RefreshUserList (update):: update in device...");
                    foreach (var updatedItem in changesList.UpdatedItems)
                    {
                        PluginHelpers.Debug(PluginContext.Log, updatedItem);
                        if (worker.SetEmployee(
                            updatedItem.Name,
                            Convert.ToInt32(updatedItem.Card),
                            0,
                            EnumAdminState.Normal,
                            EnumUserLockedState.Valid,
                            true))
                            SendMessage(notifyTerminal, $"Добавлены данные пользователя '{updatedItem.Name}' карта ({updatedItem.Card}).", EnumNotifyMessageType.INFO);
                        else
                            SendMessage(notifyTerminal, $"Не добавлены данные пользователя '{updatedItem.Name}' карта ({updatedItem.Card}).", EnumNotifyMessageType.ERROR);
                    }
                }
                // Users that are no longer in the fresh list are deleted by their stored card and
                // name.
                if (changesList.RemovedItems != null && changesList.RemovedItems.Any())
                {
                    //удаляем
                    PluginHelpers.Debug(PluginContext.Log, "RefreshUserList (delete):: delete from device...");
                    foreach (var removedItem in changesList.RemovedItems)
                    {
                        if (worker.DeleteEmployee(Convert.ToInt32(removedItem.Card), removedItem.Name))
                            SendMessage(notifyTerminal, $"Удалены данные пользователя '{removedItem.Name}' карта ({removedItem.Card}).", EnumNotifyMessageType.INFO);
                        else
                            SendMessage(notifyTerminal, $"Не удалены данные пользователя '{removedItem.Name}' карта ({removedItem.Card}).", EnumNotifyMessageType.ERROR);
                    }
                }
                // New users are written with admin state Normal and lock state Valid, the same as
                // the update loop except for the final argument.
                if (changesList.AddedItems != null && changesList.AddedItems.Any())
                {
                    //добавляем            
                    PluginHelpers.Debug(PluginContext.Log, "RefreshUserList (add):: add to device...");
                    foreach (var addedItem in changesList.AddedItems)
                    {
                        if (worker.SetEmployee(
                            addedItem.Name,
                            Convert.ToInt32(addedItem.Card),
                            0,
                            EnumAdminState.Normal,
                            EnumUserLockedState.Valid,
                            false))
                            SendMessage(notifyTerminal, $"Добавлены данные пользователя '{addedItem.Name}' карта ({addedItem.Card}).", EnumNotifyMessageType.INFO);
                        else
                            SendMessage(notifyTerminal, $"Не добавлены данные пользователя '{addedItem.Name}' карта ({addedItem.Card}).", EnumNotifyMessageType.ERROR);
                    }
                }
                #endregion
                
                // If Unlock fails, the method aborts before the save, so the next run compares
                // against the same stored list and repeats the edits. If it succeeds, the fresh
                // list is saved and becomes userList, even when some per-user edits above reported
                // failure.
                if (!worker.Unlock())
                    throw new Exception("Операция обновления пользователей не выполнена. Нет связи с устройством считывания. Проверьте соедниенение и повторите попытку");

                #region Обновление файла с актуальными данными

                //сохраняем в файл успешно загруженных пользователей
                userList = PluginHelpers.SaveInStorage(braratroWebUserList);

                #endregion

                if (IsMainTerminal)
                    Td10TimerEnabled = true;

                PluginHelpers.Debug(PluginContext.Log, "RefreshUserList :: finished.");
                success = true;

                return success;
            }
            catch (Exception e)
            {
                SendMessage(notifyTerminal, e.Message, EnumNotifyMessageType.ERROR);
                PluginContext.Log.Error("RefreshUserList :: failed.", e);
            }
            return success;
        }

        /// <summary>
        /// Сравнение элемента списка пользователей для синхронизации
        /// </summary>
        /// <param name="update">true - поиск на обновление; false - полный поиск</param>
        private static bool AreEquals(UserListStorage old, UserListStorage newL, bool update)
        {
            // Two nulls count as equal; one null alone never does.
            if (old == null && newL == null) return true;
            if (old == null || newL == null) return false;

            // In update mode the result is true only for the same Id with a different Card or
            // Name. For example, Id A with card 5 against Id A with card 7 gives true, while an
            // identical pair gives false.
            if (update)
            {
                if (newL.Id == old.Id)
                {
                    if (newL.Card != old.Card)
                        return true;
                    return (newL.Name ?? string.Empty) != (old.Name ?? string.Empty);
                }
                else
                    return false;
            }
            else
            {
                // In full mode any pair with the same Id matches, whether or not Card or Name
                // differ, and different Ids never match.
                if (newL.Id == old.Id)
                {
                    if (newL.Card != old.Card || (newL.Name ?? string.Empty) != (old.Name ?? string.Empty))
                        return true;
                }
                if (old.Id == newL.Id &&
                    old.Card == newL.Card &&

                    (old.Name ?? string.Empty) == (newL.Name ?? string.Empty))
                    return true;
                return false;
            }
        }


        /// <summary>
        /// Fetches open attendance from GetOpenCommand and writes each record that has both a card
        /// and a user id back onto the device. IN records are written with their state time. INOUT
        /// records get an in time taken from the device punch with the same id and use the record's
        /// own time as out. Nothing happens when the cloud is unreachable, and any exception is
        /// logged and swallowed.
        /// </summary>
        private void GetPunchesFromBraratroWeb()
        {
            PluginContext.Log.Info("GetPunchesFromBraratroWeb :: started.");
            if (!CloudApiConnectionStatusService.CheckIsCloudApiConnected())
            {
                PluginContext.Log.Warn($"GetPunchesFromBraratroWeb :: failed. No connection to braratroWeb");
                return;
            }
            try
            {
                var response = string.Empty;
                // The request body is an empty object, and the whole reply is read as text before
                // it is deserialized.
                using (Stream responseStream = cloudClient.CallWebAndGetStream<object>(GetOpenCommand, new { }))
                {
                    using (StreamReader responseReader = new StreamReader(responseStream))
                    {
                        response = responseReader.ReadToEnd();
                        PluginHelpers.Debug(PluginContext.Log, response);
                    }
                }

                var responseData = JsonConvert.DeserializeObject<NotifyTurnoutResponseBraratroWeb>(response);

                List<StampIndex> externalPunches = null;
                PluginContext.Log.Info("GetPunchesFromBraratroWeb.ReadAllPunches");
                // The current device punches are read only to recover in times for INOUT records.
                // A device error leaves externalPunches null, and the fixed fallback date below is
                // then used.
                var (punches, errorResponse) = worker.ReadAllPunches();
                if (errorResponse == null)
                {
                    externalPunches = punches?.ToList();
                }

                PluginHelpers.Debug(PluginContext.Log, "GetPunchesFromBraratroWeb :: punches received and parsed.");
                if ((responseData?.Data?.Any()).GetValueOrDefault())
                {
                    PluginContext.Log.Warn($"GetPunchesFromBraratroWeb :: braratroWeb punches exist.");
                    worker.Lock();
                    // Records that lack a card or a user id are skipped. The name comes from
                    // userList and is empty when the user is not in it.
                    foreach (var punch in responseData.Data.Where(c=>c.CardId.HasValue && c.UserId.HasValue))
                    {
                        string name = userList
                            .FirstOrDefault(uid => uid.Id == punch.UserId.Value)?.Name ?? string.Empty;
                        // Records in any other state, INBREAK included, are not written back.
                        switch (punch.State)
                        {
                            case EnumStampIndexState.IN:
                                worker.AddPunch(name, punch.CardId.Value, punch.State, punch.StateTime,
                                    null, punch.Id);
                                break;
                            case EnumStampIndexState.INOUT:
                                // Fallback in time, used when no device punch with this id has a
                                // readable In time.
                                var dateTime = new DateTime(2007, 1, 1, 0, 0, 0);
                                DateTime? turnInDateTime = externalPunches?.FirstOrDefault(u => u.UniqueId == punch.Id)?.In
                                    ?.GetDateTime();
                                if (turnInDateTime != null)
                                    dateTime = turnInDateTime.Value;

                                worker.AddPunch(name,
                                    punch.CardId.Value,
                                    punch.State, 
                                    dateTime,
                                    punch.StateTime,
                                    punch.Id);
                                break;
                        }
                    }
                    worker.Unlock();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error($"GetPunchesFromBraratroWeb :: failed.", e);
            }
            PluginContext.Log.Info("GetPunchesFromBraratroWeb :: finished.");
        }

        /// <summary>
        /// Reads the spool left by a failed upload. It returns null when the file is absent,
        /// unreadable or holds JSON null, logging the reason in each case.
        /// </summary>
        private List<NotifyTurnout> GetOldPunches()
        {
            PluginContext.Log.Info("GetOldPunches :: started.");
            List<NotifyTurnout> oldPunches = null;


            if (File.Exists(oldPunchesFile))
            {
                try
                {
                    oldPunches = JsonConvert.DeserializeObject<List<NotifyTurnout>>(File.ReadAllText(oldPunchesFile));
                    if (oldPunches == null)
                        throw new ArgumentNullException();
                    PluginContext.Log.Info("GetOldPunches :: found not sending punches.");
                }
                catch (Exception e)
                {
                    PluginContext.Log.Error("GetOldPunches :: " + e.Message, e);
                }
            }
            else
                PluginContext.Log.Info("GetOldPunches :: oldPunches is null.");
            PluginContext.Log.Info("GetOldPunches :: finished.");

            return oldPunches;
        }

        /// <summary>
        /// Called only after a successful upload, so spooled punches are dropped once they have
        /// been sent. A failed delete is logged, and the file stays to be sent again.
        /// </summary>
        private void CleanOldPunchesFile()
        {
            PluginContext.Log.Info("CleanOldPunchesFile :: started.");
            if (File.Exists(oldPunchesFile))
            {
                try
                {
                    File.Delete(oldPunchesFile);
                    PluginContext.Log.Info("CleanOldPunchesFile :: Cleaned.");
                }
                catch (Exception)
                {
                    PluginContext.Log.Info("CleanOldPunchesFile :: oldPunchesFile can't deleted.");
                }
            }
            PluginContext.Log.Info("CleanOldPunchesFile :: finished.");
        }

        /// <summary>
        /// Выполняет действие пробивок второго метода дата-захвата
        /// </summary>
        private void PunchesAction()
        {
            PluginContext.Log.Info("PunchesAction :: started.");

            // Spooled punches go first and new ones from ReadAllPunches follow, and all of them
            // are sent in a single request.
            var oldPunches = GetOldPunches();

            var punchesList = new List<NotifyTurnout>();

            if (oldPunches != null)
                punchesList.AddRange(oldPunches);

            // ReadAllPunches returns null when it found nothing new; that is only logged as a
            // warning.
            var newPunches = ReadAllPunches();
            if (newPunches == null)
            {
                PluginContext.Log.Warn("PunchesAction :: ReadAllEmployee return null.");
            }
            else
            {
                punchesList.AddRange(newPunches);
            }

            // With a live connection the whole list is posted, the spool file is deleted and
            // punchesList is set to null so nothing is written below. With no connection, or when
            // the upload throws, the list stays intact for the spool step.
            if (punchesList.Any())
            {
                try
                {
                    PluginContext.Log.Info("PunchesAction :: Send action.");
                    if (CloudApiConnectionStatusService.CheckIsCloudApiConnected())
                    {
                        PluginContext.Log.Info("PunchesAction :: CloudApiConnectionStatus = Alive.");
                        using (Stream responseStream = cloudClient.CallWebAndGetStream<object>(SaveClockDataCommand, punchesList))
                        {
                            using (StreamReader responseReader = new StreamReader(responseStream))
                            {
                                var response = responseReader.ReadToEnd();
                                PluginHelpers.Debug(PluginContext.Log, response);
                            }
                        }
                        CleanOldPunchesFile();
                        punchesList = null;
                    }
                    else
                    {
                        PluginContext.Log.Info("PunchesAction :: CloudApiConnectionStatus = Inactive.");
                    }
                }
                catch (Exception)
                {
                }
            }

            // Overwrites the spool with the full list, which already contains the older spooled
            // entries; for example, 3 spooled plus 2 new gives a file of 5. ReadAllPunches has
            // already recorded the new ones in turnout storage, so the spool is what carries them
            // to the next attempt.
            if (punchesList != null)
                if (punchesList.Any())
                {
                    PluginContext.Log.Warn($"Some data not sent to braratroCloud. Write to disk...");
                    var json = JsonConvert.SerializeObject(punchesList);
                    File.WriteAllText(oldPunchesFile, json);
                }
            PluginContext.Log.Info("PunchesAction :: finished.");
        }

        /// <summary>
        /// периодическая обработка пробивок по таймеру 
        /// </summary>
        private void Td10Worker(object sender, ElapsedEventArgs e)
        {
            // Ticks that arrive during a pass wait here on the lock and then run their own pass.
            lock (lockTimer)
            {
                if (Td10TimerRunning)
                {
                    PluginHelpers.Debug(PluginContext.Log, "Td10Worker :: skipped.");
                    return;
                }
                // The flag is raised inside the lock and lowered in finally, so
                // ExternalRequestOperation and the menus see it for the duration of a timed pass.
                Td10TimerRunning = true;
                PluginHelpers.Debug(PluginContext.Log, "Td10Worker :: started.");
                try
                {
                    PunchesAction();
                }
                catch (Exception ex)
                {
                    // Exceptions are logged here rather than lost on the timer's thread; the timer
                    // keeps firing because AutoReset is on.
                    PluginContext.Log.Error("Td10Worker (Exception)", ex);
                }
                finally
                {
                    Td10TimerRunning = false;
                    PluginHelpers.Debug(PluginContext.Log, "Td10Worker :: Monitor finalized.");
                }
            }
        }

        /// <summary>
        /// обработчик меню плагина в кабинете админа
        /// </summary>
        private void AddButtonToWindowsServiceMenu(IViewManager vm)
        {
            // The chosen index is a position in the list ordered by Id, so the case numbers depend
            // on that order. A negative index returns without doing anything.
            var selectedIndex = vm.ShowChooserPopup("Time Recorder", PluginMenu.PluginScreenMenu.OrderBy(x => x.Id).Select(x => x.Name).ToList());
            if (selectedIndex < 0)
                return;
            if (IsMainTerminal)
            {
                // On the main terminal, positions 0 to 4 set the device clock, sync users, wipe
                // users, upload punches and wipe punches.
                switch (selectedIndex)
                {
                    case 0:
                        {
                            if (!Td10TimerRunning)
                            {
                                worker.SetDateTime();
                            }
                            else
                                vm.ShowOkPopup("Time Recorder", "Идет обработка пробивок по таймеру.\nПовторите запрос ещё раз.");
                        }
                        break;
                    case 1:
                        {
                            RefreshUserList();
                        }
                        break;
                    case 2:
                        {
                            // Current employees are read and dumped to the debug log before the
                            // wipe. The wipe and the clearing of the stored list happen even if
                            // that read fails.
                            var (employees, errorResponse) = worker.ReadAllEmployees();
                            if (errorResponse == null)
                            {
                                PluginHelpers.Debug(PluginContext.Log, employees);
                            }

                            worker.DeleteAllEmployee();
                            PluginHelpers.CleanUserList();
                        }
                        break;
                    case 3:
                        {
                            // The flag check is followed by the lock, so a timed pass that starts
                            // in between is waited for rather than duplicated.
                            if (!Td10TimerRunning)
                                lock (lockTimer)
                                    PunchesAction();
                            else
                                vm.ShowOkPopup("Time Recorder", "Идет обработка пробивок по таймеру.\nПовторите запрос ещё раз.");
                        }
                        break;
                    case 4:
                        {
                            worker.DeleteAllPunches();
                        }
                        break;
                }
            }
            else
            {
                // On other terminals only the first entry does anything: it finds the main
                // terminal and asks it to sync users, naming this terminal so progress messages
                // come back here.
                switch (selectedIndex)
                {
                    case 0:
                        {
                            var notifyTerminal = FindGeneralTerminal();
                            if (notifyTerminal == null)
                            {
                                PluginContext.Operations.AddWarningMessage("Выполните поиск ГК с TD10Server и повторите попытку", "Time Recorder",
                                    TimeSpan.FromSeconds(30));
                                return;
                            }
                            try
                            {
                                PluginContext.Operations.CallExternalOperation<NotifyMessageRequest, string>(21053809,
                                    "TD10Server", "RefreshUserList", new NotifyMessageRequest { TerminalId = PluginContext.Operations.GetHostTerminal().Id }, notifyTerminal);
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Error($"AddButtonToPluginsMenu.RefreshUserList :: error {e.Message}", e);
                                PluginContext.Operations.AddErrorMessage($"Ошибка обновления списка пользователей", "Time Recorder",
                                    TimeSpan.FromSeconds(30));
                            }

                        }
                        break;
                }
            }
        }

        /// <summary>
        /// обработчик меню плагина в кабинете в Pluggins
        /// </summary>
        private void AddButtonToPluginsMenu((IViewManager, IReceiptPrinter) obj)
        {
            // The popup returns the chosen PluginMenu item or null, and the switch below matches
            // items by Id.
            var selectedMenu = obj.Item1.ShowChooserPopup("Time Recorder",
                PluginMenu.PluginScreenMenu.OrderBy(x => x.Id).ToList(), menuSelectPluginMenu, null);

            if (selectedMenu == null)
                return;

            switch (selectedMenu.Id)
            {
                //обнулить часы в турнике
                case 10003:
                    {
                        // Runs only when no timed pass is active; unlike the punch entry, it shows
                        // no popup when it is skipped.
                        if (!Td10TimerRunning)
                        {
                            worker.SetDateTime();
                        }
                    }
                    break;
                //обновить список пользователей в турнике
                case 10005:
                    {
                        // A non-main terminal forwards the sync to the terminal that answers Ping,
                        // passing its own id so the results are shown here.
                        if (!IsMainTerminal)
                        {
                            var notifyTerminal = FindGeneralTerminal();
                            if (notifyTerminal == null)
                            {
                                PluginContext.Operations.AddWarningMessage("Выполните поиск ГК с TD10Server и повторите попытку", "Time Recorder",
                                    TimeSpan.FromSeconds(30));
                                return;
                            }
                            try
                            {
                                PluginContext.Operations.CallExternalOperation<NotifyMessageRequest, string>(21053809,
                                    "TD10Server", "RefreshUserList", new NotifyMessageRequest { TerminalId = PluginContext.Operations.GetHostTerminal().Id }, notifyTerminal);
                            }
                            catch (Exception e)
                            {
                                PluginContext.Log.Error($"AddButtonToPluginsMenu.RefreshUserList :: error {e.Message}", e);
                                PluginContext.Operations.AddErrorMessage($"Ошибка обновления списка пользователей", "Time Recorder",
                                    TimeSpan.FromSeconds(30));
                            }
                        }
                        else
                        {
                            RefreshUserList();
                        }
                    }
                    break;
                //стереть всех пользователей в турнике
                case 10006:
                    {
                        // Current employees are logged before the wipe, and the stored list is
                        // cleared regardless of whether the device wipe succeeds.
                        var (employees, errorResponse) = worker.ReadAllEmployees();
                        if (errorResponse == null)
                        {
                            PluginHelpers.Debug(PluginContext.Log, employees);
                        }

                        worker.DeleteAllEmployee();
                        PluginHelpers.CleanUserList();
                    }
                    break;
                //обработать пробивки
                case 10008:
                    {
                        // As in ExternalRequestOperation, the flag check comes before the lock,
                        // and the lock waits for any pass that starts after the check.
                        if (!Td10TimerRunning)
                            lock (lockTimer)
                                PunchesAction();
                        else
                            obj.Item1.ShowOkPopup("Time Recorder", "Идет обработка пробивок по таймеру.\nПовторите запрос ещё раз.");
                    }
                    break;
                //стереть пробивки в турнике
                case 10009:
                    {
                        worker.DeleteAllPunches();
                    }
                    break;
            }
        }
        #endregion

        #region Подготовка пробивок
        /// <summary>
        /// List.Contains decides the match through NotifyTurnout's Equals; without an override that
        /// is reference equality.
        /// </summary>
        private bool Compare(List<NotifyTurnout> storageTurnouts, NotifyTurnout turnout)
        {
            if (storageTurnouts.Contains(turnout))
                return true;
            return false;
        }

        /// <summary>
        ///находит пользователя в списке, загруженном в braratroWeb
        /// </summary>
        private Guid? GetGuidByCardId(string cardId)
        {
            // A card id that is not a number matches no user, so callers skip it like an unknown card.
            if (!int.TryParse(cardId, out int card))
                return null;
            // The first stored user with that card wins, and the result is null when userList is
            // null or no user has the card.
            return userList?.FirstOrDefault(x => x.Card == card)?.Id;
        }

        /// <summary>
        /// Turns device punches into NotifyTurnout records and returns only those not already in
        /// turnout storage, adding them there so each is sent once. An IN punch gives one IN
        /// record. An INBREAK or INOUT punch gives an IN record at its In time and a record in its
        /// own state at its Out time, each only if that time is readable. Punches whose card maps
        /// to no user are skipped.
        /// </summary>
        private List<NotifyTurnout> ReadAllPunches()
        {
            PluginContext.Log.Info("ReadAllPunchers :: started.");

            var (punches, errorResponse) = worker.ReadAllPunches();
            var turnouts = new List<NotifyTurnout>();

            // Storage is loaded and later saved back even when the device read failed.
            var storageTurnouts = PluginHelpers.LoadFromTurnoutStorage();

            if (errorResponse == null)
            {
                if (punches != null)
                {
                    PluginContext.Log.Info("ReadAllPunchers :: Punches exist. Starting preparing...");
                    foreach (var punch in punches.ToList())
                    {
                        Guid? guid = GetGuidByCardId(punch.CardId);
                        DateTime? stateTime;
                        if (!guid.HasValue)
                        {
                            PluginContext.Log.Error($"ReadAllPunchers :: Card '{punch.CardId}' not configured in braratroWeb. Skipped.");
                        }
                        else
                        {
                            switch (punch.State)
                            {
                                case EnumStampIndexState.IN:
                                    stateTime = punch.In.GetDateTime();
                                    if (!stateTime.HasValue)
                                        continue;

                                    var turnout = new NotifyTurnout
                                    {
                                        Id = punch.UniqueId,
                                        CardId = punch.CardId,
                                        UserId = guid.Value,
                                        State = punch.State,
                                        StateTime = stateTime.Value
                                    };

                                    if (!Compare(storageTurnouts, turnout))
                                    {
                                        turnouts.Add(turnout);
                                        // Also added to storage, so an equal record later in the
                                        // same read is not sent twice.
                                        storageTurnouts.Add(turnout);
                                    }

                                    break;
                                case EnumStampIndexState.INBREAK:
                                // For example, an INOUT punch in at 09:00 and out at 18:00 yields
                                // an IN record at 09:00 and an INOUT record at 18:00, both
                                // carrying the punch's UniqueId.
                                case EnumStampIndexState.INOUT:
                                    var turnIn = punch.In.GetDateTime();
                                    if (turnIn.HasValue)
                                    {
                                        var turnoutIn = new NotifyTurnout
                                        {
                                            Id = punch.UniqueId,
                                            CardId = punch.CardId,
                                            UserId = guid.Value,
                                            State = EnumStampIndexState.IN,
                                            StateTime = turnIn.Value
                                        };
                                        if (!Compare(storageTurnouts, turnoutIn))
                                        {
                                            turnouts.Add(turnoutIn);
                                            storageTurnouts.Add(turnoutIn);
                                        }
                                    }

                                    var turnOut = punch.Out.GetDateTime();
                                    if (turnOut.HasValue)
                                    {
                                        var turnoutOut = new NotifyTurnout
                                        {
                                            Id = punch.UniqueId,
                                            CardId = punch.CardId,
                                            UserId = guid.Value,
                                            State = punch.State,
                                            StateTime = turnOut.Value
                                        };
                                        if (!Compare(storageTurnouts, turnoutOut))
                                        {
                                            turnouts.Add(turnoutOut);
                                            storageTurnouts.Add(turnoutOut);
                                        }
                                    }

                                    break;
                            }
                        }
                    }
                    PluginContext.Log.Info($"ReadAllPunchers :: Prepared {turnouts?.Count ?? 0} punche(s).");
                }
                else
                    PluginContext.Log.Info($"ReadAllPunchers :: No punches exist.");
            }

            PluginContext.Log.Info("ReadAllPunchers :: finished.");

            PluginHelpers.SaveInStorage(storageTurnouts);

            // Returns null instead of an empty list, and PunchesAction treats null as nothing new.
            if (turnouts.Any())
                return turnouts;

            return null;
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Disposes each entry in stack order, last pushed first. A RemotingException is ignored so
        /// the remaining entries are still disposed, while any other exception ends the loop; the
        /// stack is not cleared.
        /// </summary>
        public void Dispose()
        {
            if (subscribtions.Any())
            {
                foreach (var sub in subscribtions)
                {
                    try
                    {
                        sub.Dispose();
                    }
                    catch (System.Runtime.Remoting.RemotingException)
                    {
                    }
                }
            }
            PluginContext.Log.Info("Disposable completed. Plugin closed successful.");
        }
        #endregion
    }
}
