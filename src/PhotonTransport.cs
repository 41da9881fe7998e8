/*
 * Forwards Photon event callbacks to the EventReceived C# event, staying registered with
 * PhotonNetwork only while connected. Calling Update each frame registers on connect and
 * unregisters on disconnect. _registered makes repeated Register and Unregister calls do nothing.
 */
using Photon.Pun;
using Photon.Realtime;

namespace ModSyncChecker
{
    public sealed class PhotonTransport : IOnEventCallback
    {
        internal event System.Action<ExitGames.Client.Photon.EventData> EventReceived;
        private bool _registered;

        internal void Register()
        {
            if (_registered)
                return;
            try
            {
                PhotonNetwork.AddCallbackTarget(this);
                // The flag is set only after AddCallbackTarget succeeds, so a failed attempt is
                // retried on the next Update while connected.
                _registered = true;
                Plugin.Log.LogInfo("Photon integrity callback registered.");
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Photon callback registration failed: " + exception.Message);
            }
        }

        internal void Update()
        {
            if (!_registered && PhotonNetwork.IsConnected)
                Register();
            else if (_registered && !PhotonNetwork.IsConnected)
                Unregister();
        }

        internal void Unregister()
        {
            if (!_registered)
                return;
            try
            {
                PhotonNetwork.RemoveCallbackTarget(this);
            }
            catch (System.Exception exception)
            {
                Plugin.Log.LogWarning("Photon callback removal failed: " + exception.Message);
            }
            // The flag is cleared even if removal threw, so the next connection registers again.
            _registered = false;
        }

        public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
        {
            // Copying the delegate first keeps an unsubscribe from clearing it between the null
            // check and the call.
            System.Action<ExitGames.Client.Photon.EventData> receiver = EventReceived;
            if (receiver != null)
                receiver(photonEvent);
        }
    }
}
