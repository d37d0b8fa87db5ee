/*
 * Entry point that hands the single egaissrv service to the service control manager, where
 * ServiceBase.Run blocks until the service stops.
 */
using System.ServiceProcess;

namespace dllController
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new egaissrv()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }//class
}//namespace
