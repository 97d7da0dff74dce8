using SupportLib.DataContracts;
using System.Collections.Generic;
using System.Linq;

namespace SupportLib
{
    /// <summary>
    /// A strongly-typed hub interface for interops to receive commands from the server.
    /// </summary>
    public interface ICommandHub
    {
        /// <summary>
        /// Sends a command to a client (via the interop).
        /// </summary>
        void SendCommand(IList<string> registrationKey, Command cmd);
    }
}
