/*
 * Drives the serial interface service through start and power events on a machine described by
 * files, and checks which UART modes it sets. Each test writes wmi.json, a model profile under
 * MxspProfile and the registry key of saved modes, then runs the service inside Printed, which
 * collects the SetUartMode lines written to the console. wmi.json and the key are shared by all
 * tests. xUnit runs the tests of one class one after another, so they don't overlap. Each test
 * uses its own model name, so profile files don't clash.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SerialInterfaceService.Tests
{
    public class ServiceTests
    {
        /// <summary>
        /// Exposes the protected OnStart and OnPowerEvent, so tests can call them directly without
        /// the service manager.
        /// </summary>
        private class Service : SerialInterfaceService
        {
            public void Start() => OnStart(new string[0]);

            public void Power(PowerBroadcastStatus status) => OnPowerEvent(status);
        }

        private const string Key = @"SOFTWARE\SELMERIA\SerialInterface";
        private static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;

        static ServiceTests()
        {
            // Mono keeps its registry under the folder this variable names. A fresh GUID folder
            // gives each run an empty registry. The static constructor runs before any test
            // touches Registry, which the setting needs.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "registry-" + Guid.NewGuid()));
        }

        /// <summary>
        /// Writes the machine that WMI shows: one baseboard and ports COM1, COM2, ... with these instance names.
        /// </summary>
        private static void Wmi(string[] configOptions, params string[] instanceNames)
        {
            var wmi = new JObject
            {
                ["Win32_BaseBoard"] = new JArray(new JObject { ["ConfigOptions"] = new JArray(configOptions) }),
                ["MSSerial_PortName"] = new JArray(instanceNames.Select((name, i) => new JObject { ["InstanceName"] = name, ["PortName"] = "COM" + (i + 1) }))
            };
            // The file is read back as "wmi.json" relative to the current directory, so these
            // tests expect the current directory to be the base directory.
            File.WriteAllText(Path.Combine(Folder, "wmi.json"), wmi.ToString());
        }

        private static void Profile(string model, string json)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "MxspProfile"));
            File.WriteAllText(Path.Combine(Folder, "MxspProfile", $"MxspProfile[{model}].json"), json);
        }

        /// <summary>
        /// Makes the registry key anew, without saved modes.
        /// </summary>
        private static RegistryKey NewKey()
        {
            // The false argument lets the delete pass when the key does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
            return Registry.LocalMachine.CreateSubKey(Key);
        }

        /// <summary>
        /// Returns the lines that the device stand-in printed while the action ran.
        /// </summary>
        private static string[] Printed(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            // The line below redirects output, and the finally block puts it back. Without the
            // finally, a throwing action would leave Console captured for later tests.
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            // Splitting on both characters with RemoveEmptyEntries turns "\r\n" endings into one
            // entry per line. No output gives an empty array.
            return output.ToString().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Two present ports (one port between them matches neither pattern), three settable profile ports, COM2 saved as RS-422.
        /// </summary>
        private static void TwoOfThreePorts(string model)
        {
            // The USB instance is the port that matches neither pattern. The test expects index 0
            // to get RS-485's mode 1, and index 1 to get COM2's saved value 2.
            Wmi(new[] { "Default string", model + "0" }, @"ACPI\PNP0501\0", @"USB\VID_067B+PID_2303\0", @"FTDIBUS\VID_0403+PID_6011+A\0000");
            Profile(model, @"{ '" + model + @"': { 'SERIAL0': { 'UART_PORTS': [ 'COM1', 'COM2', 'COM3' ],
                'METHOD': [ { 'COM1': 'uart' }, { 'COM2': 'uart' }, { 'COM3': 'uart' } ],
                'DEFAULT_MODE': [ { 'COM1': 'RS-485' }, { 'COM2': 'RS-232' }, { 'COM3': 'RS-232' } ] } } }");
            using (RegistryKey key = NewKey())
            {
                key.SetValue("COM2", 2);
            }
        }

        [Fact]
        public void StartSetsThePresentPortsInOrderAndNothingWithoutTheKey()
        {
            TwoOfThreePorts("STARTMODEL");
            Assert.Equal(new[] { "SetUartMode(0, 1)", "SetUartMode(1, 2)" }, Printed(() => new Service().Start()));

            // Without the key the service is expected to set nothing at all, even though profile
            // and WMI data exist.
            Registry.LocalMachine.DeleteSubKeyTree(Key);
            Assert.Empty(Printed(() => new Service().Start()));
        }

        [Fact]
        public void ResumeInitialisesAgainAndSuspendDoesNot()
        {
            TwoOfThreePorts("POWERMODEL");
            var service = new Service();
            // Line counts per call: start sets both ports, ResumeSuspend and ResumeAutomatic set
            // them again, and Suspend prints nothing.
            Assert.Equal(new[] { 2, 2, 0, 2 }, new[] {
                Printed(service.Start),
                Printed(() => service.Power(PowerBroadcastStatus.ResumeSuspend)),
                Printed(() => service.Power(PowerBroadcastStatus.Suspend)),
                Printed(() => service.Power(PowerBroadcastStatus.ResumeAutomatic)) }.Select(lines => lines.Length));
        }

        [Fact]
        public void ProfileDefaultsMapToModes()
        {
            Wmi(new[] { "Default string", "MODESMODEL0" }, Enumerable.Repeat(@"ACPI\PNP0501\0", 6).ToArray());
            Profile("MODESMODEL", @"{ 'MODESMODEL': { 'SERIAL0': { 'UART_PORTS': [ 'COM1', 'COM2', 'COM3', 'COM4', 'COM5', 'COM6' ],
                'METHOD': [ { 'COM1': 'uart' }, { 'COM2': 'uart' }, { 'COM3': 'uart' }, { 'COM4': 'uart' }, { 'COM5': 'uart' }, { 'COM6': 'uart' } ],
                'DEFAULT_MODE': [ { 'COM1': 'RS-422' }, { 'COM2': 'RS-232' }, { 'COM3': 'RS-485' }, { 'COM4': null }, { }, { 'COM6': 'RS-999' } ] } } }");
            // An empty key is needed, because without the key nothing is set. No saved values
            // means the profile defaults decide.
            NewKey().Close();

            // Reading the pairs gives RS-422 as 2, RS-232 as 0 and RS-485 as 1. A null or absent
            // default gives 4, and the unknown "RS-999" gives -1.
            Assert.Equal(new[] { "SetUartMode(0, 2)", "SetUartMode(1, 0)", "SetUartMode(2, 1)", "SetUartMode(3, 4)", "SetUartMode(4, 4)", "SetUartMode(5, -1)" },
                Printed(() => new Service().Start()));
        }

        /// <summary>
        /// A short ConfigOptions entry at index 1 makes index 0 name the model; its variant SERIAL3 is missing,
        /// so SERIAL0 is read; COM2's METHOD is "null", so only COM1 of the three present ports is set.
        /// A lone ConfigOptions entry names the model too.
        /// </summary>
        [Fact]
        public void ModelVariantAndUnsettablePortRules()
        {
            Wmi(new[] { "RULESMODEL3", "none" }, @"ACPI\PNP0501\0", @"ACPI\PNP0501\1", @"ACPI\PNP0501\2");
            Profile("RULESMODEL", @"{ 'RULESMODEL': { 'SERIAL0': { 'UART_PORTS': [ 'COM1', 'COM2' ],
                'METHOD': [ { 'COM1': 'uart' }, { 'COM2': 'null' } ], 'DEFAULT_MODE': [ { 'COM1': 'RS-232' }, { 'COM2': 'RS-232' } ] } } }");
            NewKey().Close();

            Assert.Equal(new[] { "SetUartMode(0, 0)" }, Printed(() => new Service().Start()));

            // A single port with its own RULESMODEL0 variant. The key from the first half still
            // exists, so the result again comes from COM1's default RS-232, which is 0.
            Wmi(new[] { "RULESMODEL0" }, @"ACPI\PNP0501\0");
            Assert.Equal(new[] { "SetUartMode(0, 0)" }, Printed(() => new Service().Start()));
        }
    }
}
