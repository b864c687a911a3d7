// Stand-in for WMI (System.Management), which Mono does not implement: the instances of a WMI class
// are read from wmi.json in the current directory, an object of class name to array of instances.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementObject
    {
        private readonly JObject _properties;

        internal ManagementObject(JObject properties)
        {
            _properties = properties;
        }

        public object this[string name] => _properties[name] is JArray array ? array.ToObject<string[]>() : (object)(string)_properties[name];

        internal static IEnumerable<ManagementObject> Instances(string className)
        {
            JToken instances = JObject.Parse(File.ReadAllText("wmi.json"))[className] ?? new JArray();
            return instances.Select(instance => new ManagementObject((JObject)instance)).ToList();
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly string _className;

        /// <param name="query">"Select * from CLASS"</param>
        public ManagementObjectSearcher(string query)
        {
            _className = query.Substring(query.LastIndexOf(" from ", StringComparison.OrdinalIgnoreCase) + 6).Trim();
        }

        public IEnumerable<ManagementObject> Get() => ManagementObject.Instances(_className);
    }

    public class ManagementClass
    {
        private readonly string _className;

        /// <param name="path">"\\.\NAMESPACE:CLASS"</param>
        public ManagementClass(string path)
        {
            _className = path.Substring(path.LastIndexOf(':') + 1);
        }

        public IEnumerable<ManagementObject> GetInstances() => ManagementObject.Instances(_className);
    }
}
