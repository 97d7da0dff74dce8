using Serilog;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using SupportLib;

namespace RevelService
{
    /// <summary>
    /// The interop service RevelService hosts for RevelTaskman. Subscribers are kept by their
    /// callback channel; the static calls reach every subscriber, and one whose channel fails is
    /// dropped.
    /// </summary>
    public class RevelnteropService : IRevelInteropService
    {
        /// <summary>
        /// The list is static so it is shared by every service instance WCF creates. Every access
        /// locks on it.
        /// </summary>
        private static readonly List<IRevelInteropCallback> _subscribers = new List<IRevelInteropCallback>();

        public bool Subscribe()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IRevelInteropCallback>();
            lock (_subscribers)
            {
                // A channel that subscribes twice still has one entry. Subscribe always returns
                // true.
                if (!_subscribers.Contains(callback))
                    _subscribers.Add(callback);
            }
            return true;
        }

        public bool Unsubscribe()
        {
            var callback = OperationContext.Current.GetCallbackChannel<IRevelInteropCallback>();
            lock (_subscribers)
            {
                // Gives false when this channel was not subscribed.
                return _subscribers.Remove(callback);
            }
        }

        public void Ping()
        {
            // Answers only the calling channel, directly; a failure here reaches the caller rather
            // than dropping the subscriber.
            OperationContext.Current.GetCallbackChannel<IRevelInteropCallback>().Pong();
        }

        public static void SendCommand(string cmd, string arg)
        {
            CallSubscribers(callback => callback.SendCommandOneWay(cmd, arg));
        }

        public static void StartProcess(string filename)
        {
            CallSubscribers(callback => callback.StartProcess(filename));
        }

        private static void CallSubscribers(Action<IRevelInteropCallback> call)
        {
            IRevelInteropCallback[] subscribers;
            lock (_subscribers)
            {
                // Callbacks run on a copy taken under the lock. A slow subscriber then does not
                // hold the lock, and removing a subscriber during the loop does not change the
                // list being walked.
                subscribers = _subscribers.ToArray();
            }

            foreach (var callback in subscribers)
            {
                try
                {
                    call(callback);
                }
                catch (Exception ex)
                {
                    // Any exception drops the subscriber, not only channel failures; it must
                    // subscribe again to get calls.
                    Log.Warning(ex, "Interop subscriber dropped");
                    lock (_subscribers)
                    {
                        _subscribers.Remove(callback);
                    }
                }
            }
        }
    }
}
