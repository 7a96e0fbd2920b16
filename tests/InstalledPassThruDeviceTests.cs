/*
 * Lists and finds installed pass-through interfaces from registry entries that the tests write
 * first, into a registry folder of their own (Mono keeps the registry where MONO_REGISTRY_PATH
 * points). The entries have to stand before InstalledPassThruDevice is first used.
 */
using System;
using System.IO;
using System.Linq;
using Lanromex.Jalrenor.Comms.J2534.API;
using Lanromex.Jalrenor.Comms.J2534.WinRegistry;
using Microsoft.Win32;
using Xunit;

namespace Lanromex.Jalrenor.Comms.J2534.Tests
{
    /// <summary>
    /// A static constructor runs once before the first test of the class, so the keys are written a
    /// single time and both tests see the same three devices.
    /// </summary>
    public class InstalledPassThruDeviceTests {

        static InstalledPassThruDeviceTests() {
            // A random folder name gives each run an empty registry, so only the three keys below
            // exist when the count is checked.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // Picks the Wow6432Node path on a 64-bit system, the same choice the registration
            // program makes.
            string supportKey = Environment.Is64BitOperatingSystem ? "Software\\Wow6432Node\\PassThruSupport.04.04" : "Software\\PassThruSupport.04.04";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(supportKey + "\\Full")) {
                key.SetValue("Name", "Full Interface");
                key.SetValue("Vendor", "Vendor A");
                key.SetValue("FunctionLibrary", "/opt/vendor-a/passthru.so");
                key.SetValue("ConfigApplication", "/opt/vendor-a/config");
                key.SetValue("ProductGroup", "Group A");
                key.SetValue("ISO15765", 1);
                key.SetValue("J1850VPW", 1);
                // A value name that matches no ProtocolId member is skipped, which leaves Full
                // with two protocols.
                key.SetValue("NotAProtocol", 1);
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(supportKey + "\\Bare")) {
                // Bare has only a name, so every other property reads null and its protocol list
                // is empty.
                key.SetValue("Name", "Bare Interface");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(supportKey + "\\Nameless")) {
                // Nameless has no Name value yet still counts as an installed device.
                key.SetValue("Vendor", "Vendor C");
            }
        }

        [Fact]
        public void ListsEachInstalledDeviceWithItsValuesAndProtocols() {
            // Three keys were written, and the nameless one is counted among them.
            Assert.Equal(3, InstalledPassThruDevice.InstalledPassThruDevices.Count);
            InstalledPassThruDevice full = InstalledPassThruDevice.InstalledPassThruDevices.Single(device => device.Name == "Full Interface");
            Assert.Equal("Vendor A", full.Vendor);
            Assert.Equal("/opt/vendor-a/passthru.so", full.FunctionLibrary);
            Assert.Equal("/opt/vendor-a/config", full.ConfigApplication);
            Assert.Equal("Group A", full.ProductGroup);
            // The expected order is J1850VPW (1) then ISO15765 (6), enum value order rather than
            // the order the values were written.
            Assert.Equal(new ProtocolId[] { ProtocolId.J1850VPW, ProtocolId.ISO15765 }, full.SupportedProtocols);

            InstalledPassThruDevice bare = InstalledPassThruDevice.InstalledPassThruDevices.Single(device => device.Name == "Bare Interface");
            Assert.Null(bare.Vendor);
            Assert.Null(bare.FunctionLibrary);
            Assert.Null(bare.ConfigApplication);
            Assert.Null(bare.ProductGroup);
            Assert.Empty(bare.SupportedProtocols);
        }

        [Fact]
        public void FindsADeviceByNameInAnyCase() {
            // Lookup ignores case, and an unknown name gives null rather than an exception.
            Assert.Equal("Vendor A", InstalledPassThruDevice.GetPassThruDeviceByName("full INTERFACE").Vendor);
            Assert.Null(InstalledPassThruDevice.GetPassThruDeviceByName("Missing Interface"));
        }
    }
}
