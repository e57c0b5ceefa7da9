namespace RemediationServiceLib
{
    using System;
    using EPNetUtils.Helper.Log;
    using RemediationServiceContractLib;

    public static partial class ClientCallback
    {
        //// a channel that closes or faults is taken off the list
        private static void UnregisterClient(object sender, EventArgs e)
        {
            // Senders that are not callback channels are ignored.
            IRemediationClientCallback channel = sender as IRemediationClientCallback;
            lock (clientChannels)
            {
                // Remove returns false for a channel already taken off, so its handler is detached
                // at most once.
                if (channel != null && clientChannels.Remove(channel))
                {
                    NotifyClient -= channel.Notify;
                    CallbackLogManager.Instance.Debug(source, "Unregister a client. Now " + ((NotifyClient == null) ? 0 : NotifyClient.GetInvocationList().Length) + " registered clients.");
                }
            }
        }
    }
}
