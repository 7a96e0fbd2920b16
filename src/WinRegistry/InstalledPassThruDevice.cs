/*
 * Reads the pass-through interfaces installed on the machine from the registry once, when the
 * class is first used, and keeps them in a static list that can be searched by name. Each subkey
 * under the support key becomes one device with its text values copied over. A device's supported
 * protocols are the ProtocolId members that appear as value names in its subkey. The version
 * properties start null and are settable so callers can fill them after querying the device.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using Lanromex.Jalrenor.Comms.J2534.API;
using System;

namespace Lanromex.Jalrenor.Comms.J2534.WinRegistry
{

    public class InstalledPassThruDevice {

        /// <summary>
        /// Static initializers run in textual order, so the path has to stay declared above the
        /// list that uses it.
        /// </summary>
        private static string REGISTRY_PATH = determineRegistryPath();
        /// <summary>
        /// Built once per process. Interfaces installed later are not seen until restart.
        /// </summary>
        public static List<InstalledPassThruDevice> InstalledPassThruDevices = scanForAllInstalledPassThruDevices();


		private string name;
		private string vendor;
		private string functionLibrary;
		private string configApplication;
		private string productGroup;
		private ProtocolId[] supportedProtocols;
        private string firmwareVersion;
        private string dllVersion;
        private string apiVersion;

        public string Name {
			get { return name; }
		}

		public string Vendor {
			get { return vendor; }
		}

		public string FunctionLibrary {
			get { return functionLibrary; }
		}

		public string ConfigApplication {
			get { return configApplication; }
		}

		public string ProductGroup {
			get { return productGroup; }
		}

		public ProtocolId[] SupportedProtocols {
			get { return supportedProtocols; }
		}

		public string FirmwareVersion {
			get { return firmwareVersion; }
			set { firmwareVersion = value; }
		}

		public string DllVersion {
			get { return dllVersion; }
			set { dllVersion = value; }
		}

        public string ApiVersion {
			get { return apiVersion; }
			set { apiVersion = value; }
		}

        /// <summary>
        /// Returns whatever was collected before any exception, so a failure partway through yields
        /// a partial list rather than an error.
        /// </summary>
        private static List<InstalledPassThruDevice> scanForAllInstalledPassThruDevices() {

            List<InstalledPassThruDevice> installedPassThruDevices = new List<InstalledPassThruDevice>();

            try
            {
                // 32 bit               HKEY_LOCAL_MACHINE\Software\PassThruSupport.04.04
                // 64 bit               HKEY_LOCAL_MACHINE\Software\Wow6432Node\PassThruSupport.04.04

                // OpenSubKey returns null when the key is absent. The SubKeyCount access then
                // throws, and the catch below turns that into an empty list.
                Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(REGISTRY_PATH);

                for (int i = 0; i < baseKey.SubKeyCount; i++)
                {

                    InstalledPassThruDevice installedPassThruDevice = new InstalledPassThruDevice();

                    // The subkey names are fetched again on each pass, and each vendor key is
                    // opened by its index in that array.
                    Microsoft.Win32.RegistryKey vendorKey = baseKey.OpenSubKey(baseKey.GetSubKeyNames()[i]);

                    if (vendorKey != null)
                    {
                        Object obj;

                        // A missing value leaves the matching field null, so Name and the other
                        // properties can be null.
                        obj = vendorKey.GetValue("Name");
                        if (obj != null)
                        {
                            installedPassThruDevice.name = Convert.ToString(obj);
                        }


                        obj = vendorKey.GetValue("Vendor");
                        if (obj != null)
                        {
                            installedPassThruDevice.vendor = Convert.ToString(obj);
                        }

                        obj = vendorKey.GetValue("FunctionLibrary");
                        if (obj != null)
                        {
                            installedPassThruDevice.functionLibrary = Convert.ToString(obj);
                        }

                        obj = vendorKey.GetValue("ConfigApplication");
                        if (obj != null)
                        {
                            installedPassThruDevice.configApplication = Convert.ToString(obj);
                        }

                        obj = vendorKey.GetValue("ProductGroup");
                        if (obj != null)
                        {
                            installedPassThruDevice.productGroup = Convert.ToString(obj);
                        }


                        List<ProtocolId> supportedProtocolList = new List<ProtocolId>();
                        // A protocol counts as supported when a value named exactly like the enum
                        // member exists, whatever data that value holds.
                        foreach (ProtocolId enumValue in Enum.GetValues(typeof(ProtocolId)))
                        {
                            obj = vendorKey.GetValue(enumValue.ToString());
                            if (obj != null)
                            {
                                supportedProtocolList.Add(enumValue);
                            }
                        }
                        installedPassThruDevice.supportedProtocols = supportedProtocolList.ToArray();
                        
                        installedPassThruDevices.Add(installedPassThruDevice);
                        vendorKey.Close();

                    }
                }
                baseKey.Close();
            }
            catch (Exception e)
            {
                // Only the stack trace goes to the console. The exception message is dropped and
                // nothing is rethrown.
                System.Console.Write(e.StackTrace);
            }


            return installedPassThruDevices;

        }


        /// <summary>
        /// The choice follows the OS bitness, not the process bitness. On a 64-bit OS the
        /// Wow6432Node view is read, where 32-bit drivers register.
        /// </summary>
        private static string determineRegistryPath() {

            if (Environment.Is64BitOperatingSystem)
            {
                // 64 bit machines
                return "Software\\Wow6432Node\\PassThruSupport.04.04";

            }else
            {
                // 32 bit machines
                return "Software\\PassThruSupport.04.04";
            }

        }


        /// <summary>
        /// Compares names case-insensitively through ToUpper and returns the first match, or null
        /// when none matches. Devices whose Name is null are skipped. A null argument throws
        /// NullReferenceException.
        /// </summary>
        public static InstalledPassThruDevice GetPassThruDeviceByName(string name) {
            foreach(InstalledPassThruDevice installedPassThruDevice in InstalledPassThruDevices) {
                if(installedPassThruDevice.Name != null && installedPassThruDevice.Name.ToUpper() == name.ToUpper()) {
                    return installedPassThruDevice;
                }
            }
            return null;
        }


    }

}
