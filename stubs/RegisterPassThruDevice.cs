/*
 * Stand-in for a vendor's installer: registers the loopback device of passthru_device.c, built
 * beside this program, as an installed pass-through interface. Under Mono the registry is the
 * folder that MONO_REGISTRY_PATH names.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Stubs
{
    public class RegisterPassThruDevice {

        public static void Main() {
            string supportKey = Environment.Is64BitOperatingSystem ? "Software\\Wow6432Node\\PassThruSupport.04.04" : "Software\\PassThruSupport.04.04";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(supportKey + "\\Loopback")) {
                key.SetValue("Name", "Loopback PassThru");
                key.SetValue("Vendor", "Stand-in");
                key.SetValue("FunctionLibrary", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libpassthru_device.so"));
                key.SetValue("ConfigApplication", "");
                key.SetValue("ProductGroup", "Loopback");
                foreach (string protocol in new string[] { "CAN", "ISO15765", "ISO9141" }) {
                    key.SetValue(protocol, 1);
                }
            }
            Console.WriteLine("Registered Loopback PassThru under HKEY_LOCAL_MACHINE\\" + supportKey);
        }
    }
}
