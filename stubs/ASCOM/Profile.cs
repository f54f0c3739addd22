// Stand-in for the ASCOM Platform's Profile store: keeps driver registrations in the current
// user's registry (under Mono: ~/.mono/registry), one key a driver ID below "<DeviceType> Drivers".
using System;
using Microsoft.Win32;

namespace ASCOM.Utilities
{
    public class Profile : IDisposable
    {
        public string DeviceType { get; set; }

        private string DriversKey
        {
            get { return @"Software\ASCOM\" + DeviceType + " Drivers"; }
        }

        public void Register( string driverID, string descriptiveName )
        {
            using( RegistryKey key = Registry.CurrentUser.CreateSubKey( DriversKey + @"\" + driverID ) )
            {
                key.SetValue( "", descriptiveName );
            }
        }

        public void Unregister( string driverID )
        {
            Registry.CurrentUser.DeleteSubKeyTree( DriversKey + @"\" + driverID, false );
        }

        public void Dispose()
        {
        }
    }
}
