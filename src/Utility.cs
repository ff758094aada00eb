/*
 * Asks the Windows Installer COM object whether a product code is installed on this machine.
 */
namespace AutoUpdate
{
    using System;
    using WindowsInstaller;

    public class Utility
    {
        public static bool IsProductExists(string productCode)
        {
            bool productExists = false;
            try
            {
                Type installerType = Type.GetTypeFromProgID("WindowsInstaller.Installer");
                Installer productInstaller = Activator.CreateInstance(installerType) as Installer;

                const int INSTALLSTATE_LOCAL = 3;
                // States at or above INSTALLSTATE_LOCAL count as installed. Any COM or lookup
                // error is swallowed and reported as not installed.
                if ((int)productInstaller.get_ProductState(productCode) >= INSTALLSTATE_LOCAL)
                {
                    productExists = true;
                }
            }
            catch
            {
            }

            return productExists;
        }
    }
}
