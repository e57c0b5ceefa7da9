/*
 * Keeps the WCF duplex callback channels of connected clients and fans request-status
 * notifications out to all of them through one static multicast event. RegisterClient takes the
 * callback channel of the current operation context and adds it to a set. It subscribes the
 * channel's Notify to the event and hooks the channel's Closing, Closed and Faulted events to
 * UnregisterClient. Notify tries to register the calling client when nobody is subscribed, then
 * raises the event. Both methods do nothing once the engine reports shutdown. The set and the
 * event change together, always under a lock on the set.
 */
namespace RemediationServiceLib
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using EPNetUtils.Helper;
    using EPNetUtils.Helper.Log;
    using RemediationServiceContractLib;
    using Telemetry;

    public static partial class ClientCallback
    {
        private static readonly Type source = typeof(ClientCallback);

        public static void RegisterClient()
        {
            if (Engine.Engine.Instance.IsShutdown())
            {
                CallbackLogManager.Instance.Debug(source, "Should register a client, but the service is down. Ignore.");
                return;
            }
            // The lock serializes registration with Notify and UnregisterAll. HashSet.Add returns
            // false for a channel already present, so a repeated Subscribe from the same session
            // does not attach a second delegate and the client is not notified twice.
            lock (clientChannels)
            {
                // Outside a WCF operation OperationContext.Current is null and this line throws.
                // Notify wraps its call to RegisterClient in try/catch for that case.
                IRemediationClientCallback channel = OperationContext.Current.GetCallbackChannel<IRemediationClientCallback>();
                if (clientChannels.Add(channel))
                {
                    NotifyClient += channel.Notify;

                    //// automatically unregister when client closed/aborted
                    ((IChannel)channel).Closing += UnregisterClient;
                    ((IChannel)channel).Closed += UnregisterClient;
                    ((IChannel)channel).Faulted += UnregisterClient;

                    // The count is read from the event's invocation list, not from the set.
                    CallbackLogManager.Instance.Debug(source, "Register a client. Now " + ((NotifyClient == null) ? 0 : NotifyClient.GetInvocationList().Length) + " registered clients.");
                }
            }
        }

        public static void Notify(RequestInfo requestInfo)
        {
            if (Engine.Engine.Instance.IsShutdown())
            {
                CallbackLogManager.Instance.Debug(source, "Should notify, but the service is down. Ignore.");
                return;
            }
            // This check runs without the lock to keep the common case cheap. It is repeated
            // inside the lock so that two concurrent calls do not both register. RegisterClient
            // takes the same lock again, which is allowed because Monitor locks are reentrant on
            // one thread.
            if ((NotifyClient == null) || (NotifyClient.GetInvocationList().Length == 0))
            {
                lock (clientChannels)
                {
                    if ((NotifyClient == null) || (NotifyClient.GetInvocationList().Length == 0))
                    {
                        CallbackLogManager.Instance.Warn(source, "Should notify, but there is no one. Trying to register a client..");
                        try
                        {
                            RegisterClient();
                        }
                        catch (Exception e)
                        {
                            CallbackLogManager.Instance.Error(source, "Failed to register a client", e, RemediationCommon.Misc.TelemetryStability.MediumRisk);
                        }
                    }
                }
            }
            // The event is raised under the lock, so a slow client also delays registration. If
            // one subscriber throws, the later ones in the invocation list are not called for this
            // notification, and the exception is only logged.
            lock (clientChannels)
            {
                if (NotifyClient != null)
                {
                    CallbackLogManager.Instance.Debug(source, "Notify to " + ((NotifyClient == null) ? 0 : NotifyClient.GetInvocationList().Length) + " registered clients.");
                    CallbackLogManager.Instance.DebugFormat(source, "Notification: [{0}] (of {1}) - {2}", requestInfo.RequestId, requestInfo.ClientId, requestInfo.Status);
                    try
                    {
                        NotifyClient(requestInfo);
                    }
                    catch (Exception e)
                    {
                        CallbackLogManager.Instance.Error(source, "Failed to notify clients", e, RemediationCommon.Misc.TelemetryStability.MediumRisk);
                    }
                }
            }
        }

        #region registration

        private delegate void NotifyClientDel(RequestInfo requestInfo);

        private static event NotifyClientDel NotifyClient;

        /// <summary>
        /// Guards against subscribing the same channel twice and is the lock object for every
        /// change to NotifyClient.
        /// </summary>
        private static HashSet<IRemediationClientCallback> clientChannels = new HashSet<IRemediationClientCallback>();

        /// <summary>
        /// The set and the event are cleared in one locked step so that the next Notify sees no
        /// subscriber in either.
        /// </summary>
        internal static void UnregisterAll()
        {
            lock (clientChannels)
            {
                clientChannels.Clear();
                NotifyClient = null;
            }
			CallbackLogManager.Instance.Debug(source, "Unregister all clients");
        }
        #endregion
    }
}
