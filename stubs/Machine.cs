// Stand-in for Windows' device enumeration and WMI driver query and for the audio diagnostic
// library's wrapper. All three read one JSON machine file: its path is in TECHHUB_MACHINE, else it
// is machine.json beside the program.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Torritix.Common.DiagWrapper.Helper;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

namespace Torritix.TechHub.Sdk.Common.Utilities.Helpers
{
    /// <summary>
    /// The machine file: its devices, the drivers it lists by service name and its active audio
    /// endpoint ids.
    /// </summary>
    public class Machine
    {
        public List<DeviceInformation> Devices { get; set; } = new List<DeviceInformation>();

        public Dictionary<string, string> Drivers { get; set; } = new Dictionary<string, string>();

        public List<string> ActiveEndpoints { get; set; } = new List<string>();

        public static Machine Load()
        {
            string path = Environment.GetEnvironmentVariable("TECHHUB_MACHINE");
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(AppContext.BaseDirectory, "machine.json");
            }
            return JsonSerializer.Deserialize<Machine>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
    }

    public static class DeviceEnumeration
    {
        public class DeviceInformation
        {
            public string DeviceId { get; set; }

            public string Service { get; set; }

            public string Manufacturer { get; set; }

            public string Description { get; set; }

            public string Name { get; set; }

            public string ClassGuid { get; set; }

            public string[] HardwareIds { get; set; }

            public string DriverVersion { get; set; }

            public string InfFile { get; set; }

            public string DriverProvider { get; set; }

            public DateTime DriverDate { get; set; }
        }

        /// <summary>
        /// Adds the machine's devices of the given device class to the list.
        /// </summary>
        public static void GetAllDevInfoForClassGuid(string classGuid, List<DeviceInformation> devices)
        {
            devices.AddRange(Machine.Load().Devices.Where(device => string.Equals(device.ClassGuid, classGuid, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public static class WmiQueryHelper
    {
        /// <summary>
        /// The driver that the machine lists for the service, null when none.
        /// </summary>
        public static string QuerySystemDriverProperty(string service)
        {
            return Machine.Load().Drivers.GetValueOrDefault(service);
        }
    }
}

namespace AudioDiag
{
    using Torritix.TechHub.Sdk.Common.Utilities.Helpers;

    /// <summary>
    /// The audio diagnostic library's wrapper: the machine's active audio endpoints can be tested.
    /// </summary>
    public class DiagWrapper : IDiagWrapperHelper
    {
        public List<string> GetValidItemIds() => Machine.Load().ActiveEndpoints.ToList();
    }
}
