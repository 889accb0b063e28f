using System;

using log4net;
using LicenseValidator;

namespace Example
{
    // A caller of the library, as the tools are: check the licence at start and run only for a product id other than 0
    public class Program
    {
        [STAThread]
        public static void Main()
        {
            // Without a configured appender the library's log calls write nothing; this sends them
            // to the console.
            log4net.Config.BasicConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Program));

            UnlockingCodeProtection protection = new UnlockingCodeProtection(log);
            // 0 means the licence check did not pass.
            int productId = protection.CheckForToolsUnlockingCode();
            Console.WriteLine("Product id: {0}", productId);
        }
    }
}
