/*
 * Defines a session-based WCF duplex contract. Clients call Subscribe, Unsubscribe and a one-way
 * Ping, and the service calls back through IRevelInteropCallback to start processes, send commands
 * or answer with Pong.
 */
using System;
using System.ServiceModel;

namespace SupportLib
{
    [ServiceContract(Namespace = "http://www.service.example/RevelTaskmanService",
        SessionMode = SessionMode.Required,
        CallbackContract = typeof(IRevelInteropCallback))]
    public interface IRevelInteropService
    {
        [OperationContract]
        bool Subscribe();

        [OperationContract]
        bool Unsubscribe();

        [OperationContract(IsOneWay = true)]
        void Ping();
    }

    public interface IRevelInteropCallback
    {
        [OperationContract(IsOneWay=true)]
	    void StartProcess(String filename);

        /// <summary>
        /// This is the only two-way callback, so the service waits for the client's string reply.
        /// </summary>
        [OperationContract]
        String SendCommand(String cmd, String arg);

        [OperationContract(IsOneWay = true)]
        void Pong();

        [OperationContract(IsOneWay = true)]
        void SendCommandOneWay(String cmd, String arg);
    }
}
