/*
 * Drives a TD10 time recorder through an Uploader built from the configured device address:
 * setting its clock, reading and deleting employees and punches, and adding punches and employees.
 * After each request, the response's own error and the transport error go through GetErrorResult
 * to give one ErrorResponse, where null means success. Locker brackets an action with device Lock
 * and Unlock commands under this worker's monitor. SetDateTime, the bulk deletes, DeleteEmployee
 * and both reads use it, while DeletePunch, AddPunch and SetEmployee send directly. Outcomes go to
 * the log, to user messages through PluginContext.Operations, or back to the caller, depending on
 * the method.
 */
using System;
using System.Collections.Generic;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Dtos;
using static Brarovo.Front.Api.TimeRecorderTd10Plugin.PluginHelpers;
using System.Linq;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    public class Worker : IDisposable
    {
        /// <summary>
        /// Every request in this class goes through this one uploader, and IsConnected simply
        /// reports its state.
        /// </summary>
        readonly Uploader uploader;
        private bool AlreadyLocked;
        public bool IsConnected => uploader.IsConnected;
        /// <summary>
        /// Per-instance monitor, so it serializes Locker sequences only among callers sharing this
        /// Worker.
        /// </summary>
        private readonly object locker = new object();
        internal Worker()
        {
            PluginContext.Log.Info($"{nameof(TimeRecorderTd10Plugin)}.{nameof(Worker)} :: started.");
            // The device address is read from application settings once, at construction.
            uploader = new Uploader(Properties.Settings.Default.Td10Address);
        }
        /// <summary>
        /// Holds the monitor while sending Lock, running the action and sending Unlock, so two
        /// threads on this worker cannot interleave those steps. If Lock fails the action never
        /// runs. If Unlock fails the action has already run but its result is dropped. Both cases
        /// return default, which for the tuple results used here is (null, null), so the caller
        /// reports the same error as when nothing was sent.
        /// </summary>
        public TResponse Locker<TResponse>(Func<TResponse> action)
        {
            TResponse result = default(TResponse);
            lock (locker)
            {
                if (!Lock())
                    return default;
                result = action.Invoke();
                if (!Unlock())
                    return default;
            }
            return result;
        }
        /// <summary>
        /// Returns true only when GetErrorResult finds no error at all. The error details are
        /// neither returned nor logged, so callers such as Locker learn only success or failure.
        /// </summary>
        public bool Lock()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(Lock)} :: started.");
            var result = false;
            var (response, error) = uploader.SendDirectRequest<Td10Request, Td10Response>(new Td10Request(EnumTd10Command.Lock));
            error = GetErrorResult(response?.Error, error);
            if (error == null)
                result = true;
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(Lock)} :: finished.");
            return result;
        }

        /// <summary>
        /// Same pattern as Lock with the Unlock command; a false result makes Locker discard an
        /// already computed result.
        /// </summary>
        public bool Unlock()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(Unlock)} :: started.");
            var result = false;
            var (response, error) = uploader.SendDirectRequest<Td10Request, Td10Response>(new Td10Request(EnumTd10Command.Unlock));
            error = GetErrorResult(response?.Error, error);
            if (error == null)
                result = true;
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(Unlock)} :: finished.");
            return result;
        }

        /// <summary>
        /// Runs under Locker. It reports the outcome to the user as an error or a notification and
        /// also returns the error, which is null on success.
        /// </summary>
        public ErrorResponse SetDateTime()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(SetDateTime)} :: started.");
            // When locking fails, Locker yields a default tuple; with no response GetErrorResult
            // gives error 10000, so the cashier sees the error, not the success notification.
            var (response, error) = Locker(() => uploader.SendDirectRequest<Td10SetDateRequest, Td10Response>(new Td10SetDateRequest()));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}", "Time Recorder");
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage("Время синхронизировано с терминалом.", "Time Recorder");
            }

            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(SetDateTime)} :: finished.");
            return error;
        }
        /// <summary>
        /// Only writes the closing log entry.
        /// </summary>
        public void Dispose()
        {
            PluginContext.Log.Info($"{nameof(TimeRecorderTd10Plugin)}.{nameof(Worker)} :: finished.");
        }

        /// <summary>
        /// Failures are only logged together with the punch id and nothing is returned, so the
        /// caller cannot tell whether the delete succeeded.
        /// </summary>
        internal void DeletePunch(ulong punchId)
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeletePunch)} :: started.");
            // Sent without Locker, so the caller is responsible for any lock around this call.
            var (response, error) = uploader.SendDirectRequest<Td10DeletePunchRequest, Td10Response>(
                            new Td10DeletePunchRequest(punchId));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Log.Error($"{nameof(Worker)}.{nameof(DeletePunch)} :: " +
                    $"Punch {punchId}. Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}");
            }
            else
            {
                PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeletePunch)} :: " +
                    $"Punch {punchId} deleted.");
            }
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeletePunch)} :: finished.");
        }
        /// <summary>
        /// Unlike DeleteAllEmployee, the outcome is only logged, not shown to the user. The error
        /// is still returned so the caller can react.
        /// </summary>
        internal ErrorResponse DeleteAllPunches()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteAllPunches)} :: started.");
            var (response, error) = Locker(() => uploader.SendDirectRequest<Td10Request, Td10Response>(
                new Td10Request(EnumTd10Command.DeleteAllPunches)));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Log.Error($"{nameof(Worker)}.{nameof(DeleteAllPunches)} :: " +
                    $"Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}");
            }
            else
            {
                PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteAllPunches)} :: " +
                    $"All punches deleted.");
            }

            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteAllPunches)} :: finished.");
            return error;
        }
        /// <summary>
        /// Runs under Locker, shows either the error or a notification to the user, and returns the
        /// error, which is null on success.
        /// </summary>
        internal ErrorResponse DeleteAllEmployee()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteAllEmployee)} :: started.");
            var (response, error) = Locker(() => uploader.SendDirectRequest<Td10Request, Td10Response>(
                new Td10Request(EnumTd10Command.DeleteAllEmployee)));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}", "Time Recorder");
            }
            else
            {
                PluginContext.Operations.AddNotificationMessage("Все пользователи удалены.", "Time Recorder");
            }
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteAllEmployee)} :: finished.");
            return error;
        }
        /// <summary>
        /// Pages through the employee list: the first request uses ReadAllEmployee and later ones
        /// ReadNextEmployee, until More is no longer DataAvailable. Each page is its own Locker
        /// round trip, so the device is unlocked between pages and other locked calls on this
        /// worker can run in between. The returned list is never null. For example, pages of 50, 50
        /// and 7 entries, where only the last lacks DataAvailable, take three requests and yield
        /// 107 employees.
        /// </summary>
        public (List<EmployeeIndex>, ErrorResponse) ReadAllEmployees()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(ReadAllEmployees)} :: started.");
            var result = new List<EmployeeIndex>();
            var command = EnumTd10Command.ReadAllEmployee;
            Td10ReadEmployeeResponse response;
            ErrorResponse error;
            do
            {
                (response, error) = Locker(() => uploader.SendDirectRequest<Td10Request, Td10ReadEmployeeResponse>(
                            new Td10Request(command)));
                // The first error stops paging and is returned with the pages read so far.
                error = GetErrorResult(response?.Error, error);
                if (error != null)
                    break;

                // An empty or missing page adds nothing, but paging still continues if More says
                // more data is available.
                if (response?.Employee?.EmployeeIndex?.Any() == true)
                {
                    result.AddRange(response.Employee.EmployeeIndex);
                }
                // Switching the command here is what makes every later request ask for the
                // continuation rather than restart from the first page.
                command = EnumTd10Command.ReadNextEmployee;

            } while (response?.More == EnumMoreState.DataAvailable);
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(ReadAllEmployees)} :: finished.");
            return (result, error);
        }

        /// <summary>
        /// Runs under Locker. Only cardId is sent to the device. Failure shows an error message to
        /// the user and returns false, and success returns true with no notification.
        /// </summary>
        public bool DeleteEmployee(int cardId, string name)
        {
            var result = false;
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteEmployee)} :: started.");
            var (response, error) = Locker(() => uploader.SendDirectRequest<Td10DeleteEmployeeRequest, Td10Response>(
                            new Td10DeleteEmployeeRequest(cardId)));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}", "Time Recorder");
            }
            else
            {
                result = true;
            }
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(DeleteEmployee)} :: finished.");
            return result;
        }
        /// <summary>
        /// Sent without Locker, and failures are only logged, so the caller gets no result. Name is
        /// used only in the log text.
        /// </summary>
        public void AddPunch(string name, int cardId, EnumStampIndexState state, DateTime? inDate,
            DateTime? outDate, ulong uniqueId = 0)
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(AddPunch)} :: started.");
            var (response, error) = uploader.SendDirectRequest<Td10AddPunchRequest, Td10Response>(
                new Td10AddPunchRequest(cardId, state, inDate, outDate, uniqueId));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Log.Error($"{nameof(Worker)}.{nameof(AddPunch)} :: Error Code :{error.ErrorCode}" +
                    $" Error message : {error.ErrorMessage}");
            }
            else
            {
                // The log word depends on uniqueId: 0 logs "Updated" and any other value logs
                // "Added". The in and out dates are appended only when they have values.
                PluginContext.Log.Info($"{nameof(Worker)}.{nameof(AddPunch)} :: " +
                    $"{(uniqueId == 0 ? "Updated" : "Added")} punch for user '{name}' ('{cardId}'). State : {state.GetEnumMemberValue()}"
                    + (inDate.HasValue ? $" DateIn :{inDate}" : "")
                    + (outDate.HasValue ? $" DateOut :{outDate}" : ""));
            }
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(AddPunch)} :: finished.");
        }
        /// <summary>
        /// Sent without Locker. The defaults give group 0, a Normal admin state and a Valid lock
        /// state. Failure shows an error to the user and returns false.
        /// </summary>
        public bool SetEmployee(string name, int cardId, int groupId = 0,
            EnumAdminState adminState = EnumAdminState.Normal, EnumUserLockedState userState = EnumUserLockedState.Valid,
            bool isUpdate = false)
        {
            var result = false;
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(SetEmployee)} :: started.");
            var (response, error) = uploader.SendDirectRequest<Td10SetEmployeeRequest, Td10Response>(new Td10SetEmployeeRequest(name,
                    cardId, groupId, adminState, userState));
            error = GetErrorResult(response?.Error, error);
            if (error != null)
            {
                PluginContext.Operations.AddErrorMessage(
                    $"Error Code :{error.ErrorCode}\n" +
                    $"Error message : {error.ErrorMessage}", "Time Recorder");
            }
            else
            {
                result = true;
            }
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(SetEmployee)} :: finished.");
            return result;
        }
        /// <summary>
        /// Same paging scheme as ReadAllEmployees, and here too the first error stops paging and is
        /// returned. Punches stay null when no page held any stamp, so callers must handle a null
        /// list as well as an empty one.
        /// </summary>
        public (List<StampIndex>, ErrorResponse) ReadAllPunches()
        {
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(ReadAllPunches)} :: started.");
            // Both members start null, and this named tuple is what the method returns as is.
            var tuple = (punches: (List<StampIndex>)null, error: (ErrorResponse)null);
            var command = EnumTd10Command.GetActualPunches;
            Td10ActualPunchesResponse response;
            ErrorResponse error;
            do
            {
                (response, error) = Locker(() => uploader.SendDirectRequest<Td10Request, Td10ActualPunchesResponse>(
                    new Td10Request(command)));
                error = GetErrorResult(response?.Error, error);
                if (error != null)
                {
                    // The error is stored in the tuple only here. Punches gathered from earlier
                    // pages stay in the tuple alongside it.
                    tuple.error = error;
                    break;
                }
                if (response?.Stamps?.StampIndex?.Any() == true)
                {
                    // The list is created lazily on the first page that holds stamps, which is why
                    // it can come back null.
                    if (tuple.punches == null)
                        tuple.punches = new List<StampIndex>();
                    tuple.punches.AddRange(response.Stamps.StampIndex);
                }
                // Later requests ask for the next page of actual punches instead of restarting.
                command = EnumTd10Command.GetNextActualPunches;
            } while (response?.More == EnumMoreState.DataAvailable);
            PluginContext.Log.Info($"{nameof(Worker)}.{nameof(ReadAllPunches)} :: finished.");
            return tuple;
        }
    }
}
