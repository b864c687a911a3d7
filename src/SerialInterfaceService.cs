using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceProcess;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Management;
using System.IO;
using Microsoft.Win32;

namespace SerialInterfaceService
{
    public class SerialInterfaceService : ServiceBase
    {
        private ModelInfo _model;
        private List<string> _currentPort = new List<string>();
        private dynamic _profile = null;
        private string[] _jsonPort = null;
        private IContainer components = null;
        public SerialInterfaceService()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Start command is sent to the service by the operating system.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            this.InitSerialInterface();
        }

        /// <summary>
        /// When implemented in a derived class, executes when a Stop command is sent to the service by the operating system.
        /// </summary>
        protected override void OnStop()
        {
        }

        /// <summary>
        /// When implemented in a derived class, executes when the system is about to be either suspended or resumed.
        /// </summary>
        /// <param name="powerStatus"></param>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // Either resume flag triggers the same initialisation as at start.
            if (powerStatus.HasFlag(PowerBroadcastStatus.ResumeSuspend) | powerStatus.HasFlag(PowerBroadcastStatus.ResumeAutomatic))
            {
                this.InitSerialInterface();
            }
            return base.OnPowerEvent(powerStatus);
        }

        /// <summary>
        /// Get model name, read json file of the model and set the UART mode of each serial port.
        /// </summary>
        private void InitSerialInterface()
        {
            // Services start with the system directory as current directory, so this makes the
            // relative profile path resolve next to the executable.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
            GetModelInfo(); 
            GetCurrentSerialPort ();

            // read file
            string data = ReadJson();
            _profile = JToken.Parse(data);
            // A variant missing from the profile falls back to the SERIAL0 entry.
            if ((JToken)_profile[_model.modelName][_model.serialNumber] == null)
            {
                _model.serialNumber = "SERIAL0";
            }
            _jsonPort = _profile[_model.modelName][_model.serialNumber]["UART_PORTS"].ToObject<string[]>();

            InitPortMode();
        }

        /// <summary>
        /// get modelname via model_information
        /// </summary>
        private void GetModelInfo()
        {
            _model.modelName = "";
            _model.serialNumber = "";
            ManagementObjectSearcher s = new ManagementObjectSearcher("Select * from Win32_BaseBoard");
            foreach (ManagementObject baseBoard in s.Get())
            {
                string[] arrayoptions = (string[])baseBoard["ConfigOptions"];
                int matching = 1;
                // An entry at index 1 that is missing or shorter than five characters counts as
                // absent, so index 0 is used instead.
                if (arrayoptions.Length < 2 || arrayoptions[1].Length < 5)      //No ConfigOptions (array index 1)
                {
                    matching = 0;
                }
                // The first ten characters are the model name and the eleventh picks the profile
                // variant, e.g. "ABCDEFGHIJ3" gives model "ABCDEFGHIJ" and "SERIAL3". The option
                // string needs at least eleven characters. With several baseboards, the last one
                // wins.
                _model.modelName = arrayoptions[matching].Substring(0, 10);
                _model.serialNumber = "SERIAL" + arrayoptions[matching].Substring(10, 1);
            }
        }

        /// <summary>
        /// get serial port has been created
        /// </summary>
        private void GetCurrentSerialPort()
        {
            // create ManagementClass for WMI Class [MSSerial_PortName]
            string scopeWMI = @"\\.\ROOT\WMI";
            string pathWMI = "MSSerial_PortName";
            string fullPathWMI = scopeWMI + ":" + pathWMI;
            ManagementClass cl = new ManagementClass(fullPathWMI);
            _currentPort.Clear();

            // collect mx_tty device
            foreach (ManagementObject item in cl.GetInstances())
            {
                // Only ports whose instance name matches one of these two patterns are counted.
                if (item["InstanceName"].ToString().Contains(@"ACPI\PNP0501") || item["InstanceName"].ToString().Contains(@"FTDIBUS\VID_0403+PID_6011"))
                {
                    _currentPort.Add(item["PortName"].ToString());
                }
            }
        }

        /// <summary>
        /// default json file
        /// </summary>
        /// <returns></returns>
        private string ReadJson()
        {
            string data = "";
            string file = $@".\MxspProfile\MxspProfile[{_model.modelName}].json";

            try {
                using (StreamReader reader = new StreamReader(file))
                {
                    data = reader.ReadToEnd();
                }
            }
            catch (Exception) {}
            return data;
        }

        /// <summary>
        /// Init UART mode
        /// </summary>
        private void InitPortMode()
        {
            // The 64-bit view keeps a 32-bit process off the redirected registry branch.
            RegistryKey rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            rk = rk.OpenSubKey(@"SOFTWARE\SELMERIA\SerialInterface");

            // Without this key, no port is set at all, not even to profile defaults.
            if (rk != null)
            {
                int i_count = 0;
                foreach (string port in _jsonPort)
                {
                    int value = 0;
                    // A METHOD value of "null" marks a port with no settable mode. It is skipped
                    // without advancing the index, so METHOD and DEFAULT_MODE are read by count of
                    // configured ports, not by position in UART_PORTS.
                    if (!((string)_profile[_model.modelName][_model.serialNumber]["METHOD"][i_count][port]).Equals("null"))         // to deal port number, but no mode
                    {
                        if (rk.GetValue(port) == null)
                        {                         //no value in registry, take the default mode from json file
                            switch ((string)_profile[_model.modelName][_model.serialNumber]["DEFAULT_MODE"][i_count][port])
                            {
                                case "RS-232":
                                    value = 0;
                                    break;
                                case "RS-485":
                                    value = 1;
                                    break;
                                case "RS-422":
                                    value = 2;
                                    break;
                                // A missing or null default maps to 4. An unrecognised string maps
                                // to -1, which is passed on as is.
                                case null:
                                    value = 4;
                                    break;
                                default:
                                    value = -1;
                                    break;
                            }
                            // The first argument is that configured-port index, not the COM name.
                            MxspLibrary.SetUartMode(i_count, value);
                        }
                        else
                        {                                                                  
                            // The saved value must be a DWORD, because the cast fails for any
                            // other registry type.
                            value = (int)rk.GetValue(port);
                            MxspLibrary.SetUartMode(i_count, value);
                        }
                        i_count++;
                        // Stops once as many ports are set as were found present, so later profile
                        // entries are left alone.
                        if (i_count >= _currentPort.Count())
                        {
                            break;
                        }
                    }
                }
                rk.Close();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.CanHandlePowerEvent = true;
            this.ServiceName = "SerialInterfaceService";
        }

        private struct ModelInfo
        {
            public string modelName;
            public string serialNumber;
        }
    }
}
