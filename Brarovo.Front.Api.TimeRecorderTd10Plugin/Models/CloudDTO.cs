using Brarovo.Front.Api;
using Brarovo.Front.Api.CloudApi.Client;
using System;
using System.Timers;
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
            td10Timer.Stop();
            worker.Lock();
            PluginContext.Log.Info("LockDevice :: Timer stopped. Operation finished.");
        }

        [CloudOperation]
        public void UnlockDevice()
        {
            PluginContext.Log.Info("UnlockDevice :: Called.");
            worker.Unlock();
            // Polling resumes only after the worker is unlocked, so the first tick finds it
            // usable, at the interval the plugin set from Td10RequestTimeoutSec.
            td10Timer.Start();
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
