// Stand-in for the TechHub agent's SDK: the shared hardware-data record, item ids, the wrapper
// helper base, the remote-session check and the subtest description.
using System;
using System.Collections.Generic;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Logging.interfaces;
using Torritix.TechHub.Sdk.Metadata;

namespace Torritix.Common.DiagWrapper.Helper
{
    public interface IDiagWrapperHelper
    {
        /// <summary>
        /// The endpoint ids that can be tested.
        /// </summary>
        List<string> GetValidItemIds();
    }
}

namespace Torritix.TechHub.Common.Utilities.Helpers
{
    using Torritix.Common.DiagWrapper.Helper;

    /// <summary>
    /// Asks a new diagnostic wrapper T for the endpoint ids that can be tested.
    /// </summary>
    public class BaseDiagWrapperHelper<T> : IDiagWrapperHelper where T : IDiagWrapperHelper, new()
    {
        public List<string> GetValidItemIds() => new T().GetValidItemIds();
    }
}

namespace Torritix.TechHub.Common.Utilities.Extensions
{
    public static class MetadataExtensions
    {
        public static Guid GetDatatypeGuid(this DatatypeMetadata metadata) => metadata.DatatypeId;
    }
}

namespace Torritix.TechHub.Common.Utilities
{
    public static class RDPHelper
    {
        /// <summary>
        /// Windows names a remote desktop session "RDP-..." in the SESSIONNAME variable of its processes.
        /// </summary>
        public static bool IsRemoteSession(int processId)
        {
            string sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
            return sessionName != null && sessionName.StartsWith("RDP-", StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Torritix.TechHub.Common
{
    public enum CommodityType
    {
        AudioHeadphone,
        AudioMic,
        AudioSoundCard
    }

    /// <summary>
    /// One device record in the shared hardware-data format.
    /// </summary>
    public class CommodityDataCommonFormat
    {
        public Guid DatatypeId { get; private set; }

        public string ItemId { get; private set; }

        public bool IsTestable { get; private set; }

        public CommodityType CommodityType { get; private set; }

        public object Data { get; private set; }

        public static CommodityDataCommonFormat GetCommonType<T>(DatatypeMetadata metadata, T info, string itemId, bool isTestable, CommodityType type)
        {
            return new CommodityDataCommonFormat
            {
                DatatypeId = metadata.GetDatatypeGuid(),
                ItemId = itemId,
                IsTestable = isTestable,
                CommodityType = type,
                Data = info
            };
        }
    }
}

namespace Torritix.TechHub.Sdk.Common.Identifiers
{
    public class ItemId
    {
        private readonly string _id;

        public ItemId(string id)
        {
            _id = id;
        }

        public override string ToString() => _id;
    }
}

namespace Torritix.TechHub.Sdk.Common.Utilities.Logging
{
    /// <summary>
    /// Base of classes that take the plug-in's log.
    /// </summary>
    public class DebugExProperty
    {
        public DebugExProperty(IDtpLog log) {}
    }
}

namespace Utilities
{
    /// <summary>
    /// One subtest that the UI engine can run.
    /// </summary>
    public class DIAGNOSTIC_INFO
    {
        public DIAGNOSTIC_INFO(string diagTestName, string diagId, int subTestId, string reKey, bool isEnabled, string diagTestKey)
        {
            DiagTestName = diagTestName;
            DiagId = diagId;
            SubTestId = subTestId;
            REKey = reKey;
            DiagTestKey = diagTestKey;
        }

        public string DiagTestName { get; }

        public string DiagId { get; }

        public int SubTestId { get; }

        public string REKey { get; }

        public string DiagTestKey { get; }
    }
}
