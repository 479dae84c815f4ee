/*
 * Tracks whether the cloud API connection is up by subscribing to the "CloudApiConnectionStatus"
 * external notification and keeping the latest reported state in a static flag. The static
 * constructor makes the subscription, so it starts the first time the class is used. Until a
 * message arrives, CheckIsCloudApiConnected returns false.
 */
using System;

namespace Brarovo.Front.Api.TimeRecorderTd10Plugin
{
    public class CloudApiConnectionStatusService
    {
        private static bool _isCloudApiConnected;

        internal static bool _oldCloudApiConnected;
        
        static CloudApiConnectionStatusService()
        {
            PluginContext.Operations.GetExternalNotificationSubscription("CloudApiConnectionStatus")
                .Subscribe(OnExternalNotificationSubscription);
        }

        public static bool CheckIsCloudApiConnected()
        {
            return _isCloudApiConnected;
        }

        private static void OnExternalNotificationSubscription(string message)
        {
            switch (message)
            {
                case "Alive":
                    _isCloudApiConnected = true;
                    break;
                case "Inactive":
                    _isCloudApiConnected = false;
                    break;
                // Any other message text is only logged and leaves the stored flag as it was.
                default:
                    PluginContext.Log.Error($"Unknown status of Cloud api connection status - \"{message}\".");
                    break;
            }
        }
    }
}
