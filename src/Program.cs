using System.ServiceProcess;

[assembly: log4net.Config.XmlConfigurator]

namespace solverio
{
    static class Program
    {
        static void Main()
        {
#if DEBUG
            new Service1().debugstart();
#else
            ServiceBase.Run(new ServiceBase[] { new Service1() });
#endif
        }
    }
}
