using System;
using System.ServiceProcess;

namespace RevelService
{
    static class Program
    {
        /// <summary>
        /// Runs as a Windows service, or in the console through Start() when run interactively.
        /// </summary>
        static void Main()
        {
            if (Environment.UserInteractive)
            {
                new RevelService().Start();
            }
            else
            {
                ServiceBase.Run(new RevelService());
            }
        }
    }
}
