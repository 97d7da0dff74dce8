using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace SupportLib
{
    /// <summary>
    /// Calls the operations of TChannel by name on ProxyBase's shared channel. A communication
    /// error or a timeout aborts the channel, so that the next call makes a new one; with
    /// RetryAfterException the call is tried once more on that new channel. Opened is raised each
    /// time a new channel opens.
    /// </summary>
    public class ExceptionHandlingDuplexProxyBase<TChannel, TCallback> : ProxyBase<TChannel>
    {
        private TChannel m_watchedChannel;

        public event EventHandler Opened;

        public ExceptionHandlingDuplexProxyBase(TCallback callback, Binding binding, EndpointAddress remoteAddress)
            : base(callback, binding, remoteAddress)
        {
        }

        protected void Invoke(string operationName, params object[] args)
        {
            Invoke<object>(operationName, args);
        }

        protected T Invoke<T>(string operationName, params object[] args)
        {
            try
            {
                return (T)InvokeOnce(operationName, args);
            }
            catch (Exception ex) when ((ex is CommunicationException || ex is TimeoutException) && this.RetryAfterException)
            {
                return (T)InvokeOnce(operationName, args);
            }
        }

        private object InvokeOnce(string operationName, object[] args)
        {
            TChannel channel = this.InnerChannel;
            var communicationObject = (ICommunicationObject)channel;
            if (!Object.Equals(channel, m_watchedChannel))
            {
                m_watchedChannel = channel;
                communicationObject.Opened += (sender, e) => Opened?.Invoke(this, e);
            }

            try
            {
                return typeof(TChannel).GetMethod(operationName).Invoke(channel, args);
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException is CommunicationException || ex.InnerException is TimeoutException)
                {
                    communicationObject.Abort();
                }
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }
    }
}
