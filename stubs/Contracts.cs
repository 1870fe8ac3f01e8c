// Stand-in for the TechHub agent's contracts: progress updates, diagnostic results and arguments,
// telemetry records and datatype metadata, with the fields the plug-in sets and reads.
using System;
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;
using Torritix.TechHub.Diagnostics.AudioIO;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.TechHub.Background
{
    public enum ResultType
    {
        Unknown,
        Pass,
        Fail,
        NotSupported,
        NotApplicable,
        Exception
    }

    /// <summary>
    /// One progress report of a running diagnostic.
    /// </summary>
    public class ProgressUpdate
    {
        public string TestName { get; set; }

        public string TestKey { get; set; }

        public string DeviceId { get; set; }

        public int Progress { get; set; }

        public int? OverallProgress { get; set; }

        public Timestamp StartTime { get; set; }

        public Duration Duration { get; set; }

        public ResultType Result { get; set; }

        public string ResultKey { get; set; }

        public string StatusCode { get; set; }

        public string REKey { get; set; }

        public bool IsDiagnosticCompleted { get; set; }

        public ProgressUpdate Clone() => (ProgressUpdate)MemberwiseClone();
    }
}

namespace Torritix.TechHub.Sdk.Metadata
{
    /// <summary>
    /// Describes a datatype that the agent stores.
    /// </summary>
    public class DatatypeMetadata
    {
        public DatatypeMetadata(Guid datatypeId)
        {
            DatatypeId = datatypeId;
        }

        public Guid DatatypeId { get; }
    }
}

namespace Torritix.TechHub.Metadata
{
    public static class AudioInputOutputDiagnosticInfo
    {
        public static readonly Guid Guid = new Guid("6f1d0c1e-5b7a-4c2e-9a43-0d8e2b7f3a51");
    }
}

namespace Torritix.TechHub.DiagnosticResults
{
    public class DiagnosticOverallResult
    {
        public int Iteration { get; set; }

        public int TotalIterations { get; set; }

        public bool Result { get; set; }

        public string ResultString { get; set; }
    }

    public class AudioDiagnosticResult
    {
        private static readonly DatatypeMetadata AudioDiagnosticResultMetadata = new DatatypeMetadata(new Guid("b4e3f0a2-8c61-4d7e-a915-2f6c3d8e1b07"));

        public AudioDiagnosticType DiagnosticType { get; set; }

        public DiagnosticOverallResult OverallResult { get; set; }

        public DatatypeMetadata Metadata => AudioDiagnosticResultMetadata;
    }

    /// <summary>
    /// One result of a datatype for one item, with the time it was made.
    /// </summary>
    public class DiagnosticsDatatypeItem<T>
    {
        public DiagnosticsDatatypeItem(T data, string itemId, DateTimeOffset time)
        {
            Data = data;
            ItemId = itemId;
            Time = time;
        }

        public T Data { get; }

        public string ItemId { get; }

        public DateTimeOffset Time { get; }
    }
}

namespace Torritix.TechHub.Diagnostics.AudioIO
{
    public enum AudioDiagnosticType
    {
        Invalid,
        Input,
        Output
    }

    public class SubTestConfig
    {
        public string Key { get; set; }
    }

    /// <summary>
    /// What the host hands to an audio diagnostic run.
    /// </summary>
    public class AudioDiagnosticArguments
    {
        /// <summary>
        /// The type the host chose from the plug-in's supported diagnostic types.
        /// </summary>
        public AudioDiagnosticType DiagnosticType { get; set; }

        public UIEngine.DiagConsumerEnum DiagConsumer { get; set; }

        public UIEngine.uiEngineServerInterfaces UiEngineInterfaceProxy { get; set; }

        public List<SubTestConfig> SubTests { get; set; }

        public int AppProcessId { get; set; }

        public AudioDiagnosticType GetDiagnosticType() => DiagnosticType;
    }
}

namespace Torritix.TechHub.TelemetryData
{
    public class AudioDeviceInfo
    {
        public string Manufacturer { get; set; }

        public string Model { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DeviceInstanceId { get; set; }

        public string ClassGuid { get; set; }

        public string HardwareId { get; set; }

        public string DriverName { get; set; }

        public string DriverVersion { get; set; }

        public string InfName { get; set; }

        public string DriverProvider { get; set; }

        public Timestamp DriverDate { get; set; }

        public List<string> Capability { get; } = new List<string>();
    }
}
