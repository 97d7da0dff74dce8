using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using SupportLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// RevelService's interop host and SupportLib's duplex proxy base, joined over net.tcp: Mono has
    /// no duplex named pipes, and the contract and code are the same.
    /// </summary>
    public class InteropTests
    {
        /// <summary>
        /// Multiple concurrency without the synchronization context lets a callback run while the
        /// test's own call is still waiting for its reply.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        public class Callback : IRevelInteropCallback
        {
            public readonly BlockingCollection<string> Calls = new BlockingCollection<string>();

            public void StartProcess(string filename) => Calls.Add("StartProcess " + filename);
            /// <summary>
            /// The request-reply SendCommand is not exercised here; null answers it.
            /// </summary>
            public string SendCommand(string cmd, string arg) => null;
            public void Pong() => Calls.Add("Pong");
            public void SendCommandOneWay(string cmd, string arg) => Calls.Add("SendCommandOneWay " + cmd + " " + arg);

            public string Next()
            {
                // Callbacks arrive on other threads. Waiting at most 10 seconds turns a missing
                // callback into a failed assertion instead of a hang.
                Assert.True(Calls.TryTake(out var call, TimeSpan.FromSeconds(10)));
                return call;
            }
        }

        private class TcpInterop : ExceptionHandlingDuplexProxyBase<IRevelInteropService, IRevelInteropCallback>
        {
            public TcpInterop(IRevelInteropCallback callback, string address)
                : base(callback, new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(3) }, new EndpointAddress(address))
            {
            }

            public bool Subscribe() => Invoke<bool>("Subscribe");
            public void Ping() => Invoke("Ping");
        }

        /// <summary>
        /// This proxy is its own callback object. It is built from the endpoint configuration named
        /// interop, which the host on port 8791 has to match.
        /// </summary>
        [CallbackBehavior(ConcurrencyMode = ConcurrencyMode.Multiple, UseSynchronizationContext = false)]
        private class ConfiguredInterop : ProxyBase<IRevelInteropService>, IRevelInteropCallback
        {
            public readonly Callback Calls = new Callback();

            public ConfiguredInterop() : base("interop")
            {
            }

            public void StartProcess(string filename) => Calls.StartProcess(filename);
            public string SendCommand(string cmd, string arg) => null;
            public void Pong() => Calls.Pong();
            public void SendCommandOneWay(string cmd, string arg) => Calls.SendCommandOneWay(cmd, arg);
        }

        private static ServiceHost Host(string address)
        {
            // Both tests share the static subscriber list of RevelnteropService, so each one uses
            // its own port and host.
            var host = new ServiceHost(typeof(global::RevelService.RevelnteropService));
            host.AddServiceEndpoint(typeof(IRevelInteropService), new NetTcpBinding(SecurityMode.None), address);
            host.Open();
            return host;
        }

        [Fact]
        public void Subscriber_GetsPongAndTheServiceCallsAndFailuresReachTheCaller()
        {
            const string address = "net.tcp://127.0.0.1:8790/RevelInteropService";
            var callback = new Callback();
            var proxy = new TcpInterop(callback, address);
            // Counts the channels opened, through the Opened event.
            var opened = 0;
            proxy.Opened += (s, e) => opened++;

            var host = Host(address);
            Assert.True(proxy.Subscribe());
            // The first call opens exactly one channel.
            Assert.Equal(1, opened);
            proxy.Ping();
            Assert.Equal("Pong", callback.Next());
            // The static call reaches the subscribed callback through the host.
            global::RevelService.RevelnteropService.StartProcess("player.appref-ms");
            Assert.Equal("StartProcess player.appref-ms", callback.Next());
            global::RevelService.RevelnteropService.SendCommand("shutdown", "");
            // An empty argument leaves the trailing space.
            Assert.Equal("SendCommandOneWay shutdown ", callback.Next());

            // Mono's channel abort also disposes its factory, so the reconnect cannot be shown here;
            // the failure still reaches the caller.
            host.Abort();
            // With retry off, the first failure is the one the test sees.
            proxy.RetryAfterException = false;
            var failure = Record.Exception(() => proxy.Subscribe());
            Assert.True(failure is CommunicationException || failure is TimeoutException);
        }

        [Fact]
        public void ProxyNamedByItsEndpointConfiguration_AnswersTheCallbacksItself()
        {
            var host = Host("net.tcp://127.0.0.1:8791/RevelInteropService");
            try
            {
                var proxy = new ConfiguredInterop();
                // Calls the channel directly, without Invoke.
                proxy.InnerChannel.Ping();
                Assert.Equal("Pong", proxy.Calls.Next());
            }
            finally
            {
                host.Abort();
            }
        }
    }
}
