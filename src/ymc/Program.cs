using System.ServiceProcess;

namespace ymc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // This must run before YogaMode is constructed, so that libraries loaded from then on,
            // including P/Invoke targets, are not looked up in the application folder.
            YogaMode.SetDefaultDllDirectories(0x00000800); // LOAD_LIBRARY_SEARCH_SYSTEM32 only

            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new YogaMode()
            };
            ServiceBase.Run(ServicesToRun);
        }
        
    }
}
