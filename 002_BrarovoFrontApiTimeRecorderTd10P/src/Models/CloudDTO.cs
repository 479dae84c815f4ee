using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using System;
using System.Threading;
using Brarovo.Front.Api.TimeRecorderTd10Plugin.Models;
using System.Security.Policy;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin.Models
{
    // ICloudServiceFactory используется для создания cloud api контрактов.
    public class TimeRecorderCloudServiceFactory : ICloudServiceFactory
    {
        /// <summary>
        /// Both fields keep the worker and timer instances handed in by the caller, so locking here
        /// acts on the polling the plugin already runs.
        /// </summary>
        private Worker worker;
        private Timer td10Timer;

        public TimeRecorderCloudServiceFactory(ref Worker w, ref Timer t)
        {
            worker = w;
            td10Timer = t;
        }
        
        [CloudOperation]
        public void LockDevice()
        {
            PluginContext.Log.Info("LockDevice :: Called.");
            // The timer is stopped before the worker is locked, so no new poll tick starts against
            // a device that is being locked.
            td10Timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            worker.Lock();
            PluginContext.Log.Info("UnlockDevice :: Timer started. Operation finished.");
        }

        [CloudOperation]
        public void UnlockDevice()
        {
            PluginContext.Log.Info("UnlockDevice :: Called.");
            worker.Unlock();
            // Polling resumes only after the worker is unlocked, so the first tick finds it
            // usable. Due time and period both come from the same setting.
            td10Timer.Change(TimeSpan.FromSeconds(Properties.Settings.Default.Td10RequestTimeoutSec), TimeSpan.FromSeconds(Properties.Settings.Default.Td10RequestTimeoutSec));
            PluginContext.Log.Info("UnlockDevice :: Timer started. Operation finished.");
        }
    }
    /// <summary>
    /// Shape of a state report: type, status and optional error text.
    /// </summary>
    public class StateRequest
    {
        public string type { get; set; }
        public string status { get; set; }
        public string errorMessage { get; set; }
    }    
}
