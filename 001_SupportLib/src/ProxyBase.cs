/*
 * Holds one duplex WCF channel factory and hands out a single shared channel from it. The channel
 * is created on first use and, while RecreateOnFault is true, rebuilt after it closes or faults.
 * Every access to the factory and the cached channel goes through m_channelLock, so concurrent
 * callers of InnerChannel get the same channel.
 */
namespace SupportLib
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    public class ProxyBase<T>
    {
        /// <summary>
        /// Built once in a constructor and reused for every channel this proxy creates.
        /// </summary>
        private DuplexChannelFactory<T> m_innerChannelFactory;

        public bool RetryAfterException
        {
            get
            {
                return this.m_retryAfterException;
            }
            set
            {
                this.m_retryAfterException = value;
            }
        }

        public bool RecreateOnFault
        {
            get
            {
                return this.m_recreateOnFault;
            }
            set
            {
                this.m_recreateOnFault = value;
            }
        }

        private object m_channelLock = new object();
        /// <summary>
        /// Both flags default to true; RecreateOnFault is read by InnerChannel.
        /// </summary>
        protected bool m_recreateOnFault = true;
        /// <summary>
        /// Cached channel; default(T) means none has been created yet or the last one was
        /// discarded.
        /// </summary>
        private T m_innerChannel;
        protected bool m_retryAfterException = true;

        public ProxyBase()
            : this("")
        {
        }

        public ProxyBase(string endpointConfigurationName)
        {
            lock (this.m_channelLock)
            {
                // Without a callback argument the proxy itself answers the callbacks.
                this.m_innerChannelFactory = new DuplexChannelFactory<T>(this, endpointConfigurationName);
            }
        }

        public ProxyBase(object callback, string endpointConfigurationName, string remoteAddress)
        {
            lock (this.m_channelLock)
            {
                this.m_innerChannelFactory = new DuplexChannelFactory<T>(callback, endpointConfigurationName, new EndpointAddress(remoteAddress));
            }
        }

        /// <summary>
        /// Takes the binding and address directly instead of reading them from configuration.
        /// </summary>
        public ProxyBase(object callback, Binding binding, EndpointAddress remoteAddress)
        {
            lock (this.m_channelLock)
            {
                this.m_innerChannelFactory = new DuplexChannelFactory<T>(callback, binding, remoteAddress);
            }
        }

        public T InnerChannel
        {
            get
            {
                lock (this.m_channelLock)
                {
                    // A faulted or aborted channel cannot be used again, so it is aborted, dropped and
                    // rebuilt from the same factory. With RecreateOnFault off, the faulted channel is
                    // returned as is.
                    if (!Object.Equals(this.m_innerChannel, default(T)) && ((ICommunicationObject)this.m_innerChannel).State >= CommunicationState.Closed && m_recreateOnFault)
                    {
                        ((ICommunicationObject)this.m_innerChannel).Abort();
                        this.m_innerChannel = default(T);
                    }
                    if (Object.Equals(this.m_innerChannel, default(T)))
                    {
                        // The new channel is returned without an explicit Open here.
                        this.m_innerChannel = m_innerChannelFactory.CreateChannel();
                    }
                    return this.m_innerChannel;
                }
            }
        }
    }
}
