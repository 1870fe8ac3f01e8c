// Stand-in for the TechHub SDK's base of diagnostic plug-ins: the members a plug-in overrides and
// the helpers that report device status, progress and results.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Background;
using Torritix.TechHub.Common;
using Torritix.TechHub.Logging.interfaces;

namespace Torritix.TechHub.Common.Utilities.BaseClasses
{
    /// <summary>
    /// A requested item and whether it can be tested.
    /// </summary>
    public class DeviceStatus
    {
        public string Id { get; set; }

        public bool Adequate { get; set; }
    }

    public abstract class BaseDiagnosticPlugin
    {
        // Worst first: the first of these that a run's keys hold is its overall result.
        private static readonly ResultType[] Severity =
        {
            ResultType.Exception, ResultType.Fail, ResultType.Unknown, ResultType.Pass, ResultType.NotSupported, ResultType.NotApplicable
        };

        protected readonly IDtpLog _log;

        protected BaseDiagnosticPlugin(string logId, Guid diagnosticId)
        {
            _log = new DtpLog(logId);
        }

        public abstract List<string> GetItemIds(Guid diagnosticId);

        public abstract List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken);

        public abstract List<Enum> GetSupportedDiagnosticTypes(string itemId);

        public abstract bool IsCommodityDiagnosticsSupported(int ProcessID);

        /// <summary>
        /// One entry per requested item id, adequate when the id is among the valid ones.
        /// </summary>
        protected List<DeviceStatus> GetDeviceStatus(List<string> validIds, List<string> itemIds, IProgress<ProgressUpdate> progress, string testName, string testKey, int appProcessId)
        {
            return (itemIds ?? new List<string>()).Select(id => new DeviceStatus { Id = id, Adequate = validIds.Contains(id) }).ToList();
        }

        /// <summary>
        /// Reports a requested device that can't be tested.
        /// </summary>
        protected void SendNoDeviceProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string deviceId, int overallProgress)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                DeviceId = deviceId,
                Progress = 100,
                OverallProgress = overallProgress,
                Result = ResultType.NotApplicable,
                ResultKey = GetMappedResultKey(ResultType.NotApplicable),
                IsDiagnosticCompleted = overallProgress >= 100
            });
        }

        /// <summary>
        /// Reports a requested subtest that the device doesn't offer.
        /// </summary>
        protected void SendNotSupportedProgressUpdate(IProgress<ProgressUpdate> progress, string testName, string testKey, string resultKey, string reKey)
        {
            progress?.Report(new ProgressUpdate
            {
                TestName = testName,
                TestKey = testKey,
                Progress = 100,
                Result = GetMappedResultType(resultKey),
                ResultKey = resultKey,
                REKey = reKey
            });
        }

        protected string GetMappedResultKey(ResultType resultType) => resultType.ToString();

        /// <summary>
        /// The result type of a key or of the UI engine's answer; an unknown word is Unknown.
        /// </summary>
        protected ResultType GetMappedResultType(string resultKey)
        {
            return Enum.GetValues<ResultType>().FirstOrDefault(type => string.Equals(type.ToString(), resultKey, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The worst of the keys, and whether that is Pass.
        /// </summary>
        protected (string, bool) EvaluateOverallResult(List<string> keys)
        {
            ResultType overall = Severity.First(type => keys.Any(key => GetMappedResultType(key) == type));
            return (GetMappedResultKey(overall), overall == ResultType.Pass);
        }
    }
}
