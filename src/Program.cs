using System.ServiceProcess;

namespace SerialInterfaceService
{
    static class Program
    {
        /// <summary>
        /// The main entry point: hands the service to the service manager.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new SerialInterfaceService());
        }
    }
}
