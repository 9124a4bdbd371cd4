// Stand-in for the FTDI USB serial (VCP) driver installer ft*.exe that the update package
// brings where the driver is missing. It installs no driver: it only lets WeltaVio's start
// run through its installer step.
using System;

namespace FT_DriverSetup
{
    class Program
    {
        static int Main()
        {
            Console.WriteLine("Stand-in driver installer: no driver was installed.");
            return 0;
        }
    }
}
