using System;

namespace SupportLib
{
    public class RevelInteropService : ExceptionHandlingDuplexProxyBase<IRevelInteropService, IRevelInteropCallback>,
                                       IRevelInteropService
    {
        public RevelInteropService(IRevelInteropCallback callback)
            : base(callback,
                   new System.ServiceModel.NetNamedPipeBinding
                   {
                       ReceiveTimeout = TimeSpan.FromMinutes(10.0),
                       SendTimeout = TimeSpan.FromMinutes(10.0)
                   },
                   new System.ServiceModel.EndpointAddress("net.pipe://localhost/RevelInteropService"))
        {

        }

        public void Ping()
        {
            Invoke("Ping");
        }

        public bool Subscribe()
        {
            // The typed Invoke returns the service's bool result to the caller.
            return Invoke<bool>("Subscribe");
        }

        public bool Unsubscribe()
        {
            return Invoke<bool>("Unsubscribe");
        }
    }

}
