/*
 * Runs interactive audio input or output functional tests for each audio device and reports
 * per-subtest and overall progress. RunAudioDiagAsync picks the device type from the arguments,
 * rebuilds the item-ID map through GetItemIds, filters device IDs by type and then awaits
 * RunTestAsync once per adequate device, one device at a time. RunTestAsync builds the subtest
 * list, asks the UI engine proxy to run each subtest and polls it for a status. Instance fields
 * hold per-run state that these methods share: the consumer, the proxy, the item-ID map, the
 * running overall percentage and the exception flag.
 */
using Torritix.Client.Framework.Common.Annotations;
using Torritix.Client.Framework.Interfaces;
using Torritix.Common.DiagWrapper.Helper;
using Torritix.TechHub.Background;
using Torritix.TechHub.Common;
using Torritix.TechHub.Common.Utilities;
using Torritix.TechHub.Common.Utilities.Extensions;
using Torritix.TechHub.Common.Utilities.BaseClasses;
using Torritix.TechHub.Common.Utilities.Helpers;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.AudioIO;
using Torritix.TechHub.Logging.interfaces;
using Torritix.TechHub.Metadata;
using Google.Protobuf.WellKnownTypes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Utilities;

namespace Torritix.TechHub.Plugins
{
    /// <summary>
    /// AudioInputOutputDiagnostic
    /// </summary>
    [Plugin(Id, Name, Version = Version, Description = Description)]
    public class AudioInputOutputDiagnostic : BaseDiagnosticPlugin
    {
        private const string Id = "{33a0e232-e2f9-47ad-9c3d-d2dedb88b393}";
        private const string Name = "Audio Input Output Diagnostics Plugin";
        /// <summary>
        /// Passed to the base constructor together with the datatype GUID.
        /// </summary>
        private const string LogId = "AuIODiag";
        private const string Version = "1.0.0.0";
        private const string Description = "Run the audio input and output devices' diagnostic";
        /// <summary>
        /// Set from the arguments at the start of each RunAudioDiagAsync call and read later by
        /// GetAudioOutputDiagnostics to choose which output subtests run.
        /// </summary>
        private UIEngine.DiagConsumerEnum DiagnosticConsumer;

        #region private members
        /// <summary>
        /// Lazy, so the retriever is only constructed on the first CollectData call; the factory
        /// captures the _log provided by the base class.
        /// </summary>
        private readonly Lazy<IAudioInputOutputRetriever> _retriever;
        private IDiagWrapperHelper _audioWrapper;
        /// <summary>
        /// Replaced on every GetItemIds call; GetItemIdMappedValue reads it, so GetItemIds must
        /// have run first or reading Value fails on a null field.
        /// </summary>
        private Lazy<Dictionary<string, string>> _itemIdMap;

        internal const string CollectErrorMessage = "Failure during the collection of AudioInputOutput information.";
        internal const string ErrorMessage = "Failure during the Audio diagnostic";
        /// <summary>
        /// Sent as the first argument of every InvokeUI call.
        /// </summary>
        internal const string IdmName = "AudioIDM";

        /// <summary>
        /// Values are cast to ushort and passed to InvokeUI as the subtest identifier.
        /// </summary>
        private enum AudioTests
        {
            InputAudioTest = 1,
            OutputAudioTest = 2,
            SoundConfirmationTest = 3
        }

        // Fields for UIEngine interaction
        private UIEngine.uiEngineServerInterfaces _uiEngineInterfaceProxy;

        // Bool to figure out if async process has failed at any point
        private bool hasExceptionOccured;
        #endregion

        /// <summary>
        /// LazyInitializer.EnsureInitialized stores the helper only when the field is still null,
        /// so later reads return the same instance.
        /// </summary>
        public IDiagWrapperHelper AudioWrapper
        {
            get
            {
                LazyInitializer.EnsureInitialized(ref _audioWrapper, () =>
                {
                    return new AudioDiagWrapperHelper();
                });
                return _audioWrapper;
            }
        }

        /// <summary>
        /// Running overall percentage shared across the devices of one run: reset to 0 at the start
        /// of RunAudioDiagAsync, and each RunTestAsync call adds its device's share or sets it on
        /// the NotApplicable and exception paths.
        /// </summary>
        private int? lastOverallProgressReported = 0;

        /// <summary>
        /// Initializes a new instance of the <see cref="AudioInputOutputDiagnostic"/> class.
        /// </summary>
        /// <param name="agent">The agent.</param>
        public AudioInputOutputDiagnostic(IAgent agent) : base(LogId, AudioInputOutputDiagnosticInfo.Guid)
        {
            this._retriever = new Lazy<IAudioInputOutputRetriever>(() => new AudioInputOutputRetriever(_log));
            _log.Verbose($"Constructed {nameof(AudioInputOutputDiagnostic)}");
        }

        /// <summary>
        /// Maps each prefixed key to its unprefixed wrapper ID, e.g. wrapper ID "X" becomes key
        /// "Sound_X" with value "X"; duplicate IDs from the wrapper make ToDictionary throw
        /// ArgumentException.
        /// </summary>
        private Dictionary<string, string> CreateItemIdMap()
        {
            // DTP item ID is prefixed with "Sound_", remove that to make it match with Audio Wrapper item ID.
            return AudioWrapper.GetValidItemIds().ToDictionary(x => "Sound_" + x, x => x);
        }

        /// <summary>
        /// Retrieve a list of IDs of sub-items.
        /// </summary>
        /// <param name="diagnosticId">The unique GUID of this diagnostic.</param>
        public override List<string> GetItemIds(Guid diagnosticId)
        {
            // A fresh Lazy each call means the wrapper is queried again; Value is read at once, so
            // the map is built here rather than deferred. The diagnosticId argument is not used.
            _itemIdMap = new Lazy<Dictionary<string, string>>(() => CreateItemIdMap());
            return _itemIdMap.Value?.Keys.ToList();
        }

        /// <summary>
        /// Collect audio data into common data format for DTP to consume
        /// </summary>
        public override List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {
            return _retriever.Value.CollectData(cancellationToken);
        }

        /// <summary>
        /// Returns the type of tests which this plugin supports
        /// </summary>
        public override List<Enum> GetSupportedDiagnosticTypes(string itemId)
        {
            // Classification is by substring, checking the input pattern first; an ID with neither
            // pattern is Invalid.
            AudioDiagnosticType diagnosticType = itemId.Contains("0.0.1.00000000") ? AudioDiagnosticType.Input :
           itemId.Contains("0.0.0.00000000") ? AudioDiagnosticType.Output : AudioDiagnosticType.Invalid;

            // Invalid is logged but still returned as the single supported type.
            if (diagnosticType == AudioDiagnosticType.Invalid)
            {
                _log.Error($"{itemId} {diagnosticType}");
            }

            return new List<Enum>() { diagnosticType };
        }

        /// <summary>
        /// Returns if the diagnostics collector is supported for commodity diagnostics
        /// </summary>
        /// <returns>true if supported, else false</returns>
        public override bool IsCommodityDiagnosticsSupported(int ProcessID)
        {
            // Returns false when the given process runs in a remote session, so the audio test is
            // reported as unsupported there.
            if (RDPHelper.IsRemoteSession(ProcessID))
            {
                _log.Verbose("Cannot run Audio test in Remote session");
                return false;
            }

            return true;
        }

        private string GetItemIdMappedValue(string dtpItemId)
        {
            // Throws InvalidOperationException for a key the map lacks; RunTestAsync's catch turns
            // that into an Exception result for the device.
            if (!_itemIdMap.Value.ContainsKey(dtpItemId)) // Shouldn't happen
            {
                throw new InvalidOperationException("Invalid DTP item id " + dtpItemId);
            }

            return _itemIdMap.Value[dtpItemId];
        }

        /// <summary>
        ///  Run Input Output Audio Tests
        /// </summary>
        [DiagnosticMethod]
        private async Task<List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>> RunAudioDiagAsync(List<string> itemIDs, AudioDiagnosticArguments arguments, IProgress<ProgressUpdate> progress, CancellationToken cancellationToken)
        {
            // Reset so a previous run's percentage does not carry over into this one.
            lastOverallProgressReported = 0; 
            // Retrieve device
            var diagnosticType = arguments.GetDiagnosticType();
            DiagnosticConsumer = arguments.DiagConsumer;
            // An Invalid type yields an empty pattern, and Contains with an empty string is true,
            // so every item ID then passes the filter below.
            string diagDeviceType = diagnosticType == AudioDiagnosticType.Input ? "0.0.1.00000000" :
                              diagnosticType == AudioDiagnosticType.Output ? "0.0.0.00000000" : string.Empty;

            // The GUID comes from the metadata of a new empty result; calling GetItemIds with it
            // also rebuilds _itemIdMap, which GetItemIdMappedValue needs later.
            Guid diagDatatypeId = (new AudioDiagnosticResult().Metadata).GetDatatypeGuid();

            List<string> validItemIds = GetItemIds(diagDatatypeId).Where(id => id.Contains(diagDeviceType, StringComparison.OrdinalIgnoreCase)).ToList();
            var deviceStatuses = GetDeviceStatus(validItemIds, itemIDs, progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), arguments.AppProcessId);

            //Our controller sanitizes the itemIDs, so if no item IDs are available then it must be empty array or null
            if (!deviceStatuses.Any())
            {
                return new List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>();
            }

            var results = new List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>();

            // One-based, so the last device has deviceIndex equal to totalDeviceCount, which
            // RunTestAsync checks to finish progress at 100.
            int deviceIndex = 1;
            int totalDeviceCount = deviceStatuses.Count();
            // Stored in a field for RunTestAsync; when it is null, no subtests run and each device
            // is reported as NotApplicable.
            _uiEngineInterfaceProxy = arguments.UiEngineInterfaceProxy;

            foreach (var device in deviceStatuses)
            {
                // Integer share of the devices handled so far, e.g. device 2 of 3 gives 200.0 / 3
                // = 66.67, truncated to 66.
                int deviceProgress = (int)(deviceIndex * 100.0 / totalDeviceCount);

                // Only adequate devices are tested and produce a result entry; the others only get
                // a no-device progress update.
                if (device.Adequate)
                {
                    // Test the Device
                    results.Add(new DiagnosticsDatatypeItem<AudioDiagnosticResult>(await RunTestAsync(arguments, device.Id, progress, deviceIndex, totalDeviceCount, cancellationToken), device.Id, DateTimeOffset.UtcNow));
                }
                else
                {
                    SendNoDeviceProgressUpdate(progress, GetTestName(diagnosticType), GetTestKey(diagnosticType), device.Id, deviceProgress);
                }
                deviceIndex++;
            }
            return results;
        }

        #region AsyncProgress
        /// <summary>
        /// Get corresponding test user readable name - Functional Test 
        /// </summary>
        /// <param name="diagnosticType">Input type to check</param>
        /// <returns></returns> 
        private string GetTestName(AudioDiagnosticType diagnosticType)
        {
            // Any type other than Input, Invalid included, gets the output name.
            return diagnosticType == AudioDiagnosticType.Input ? "Audio Input Device - Functional Tests" : "Audio Output Device - Functional Tests";
        }

        /// <summary>
        /// Get corresponding test key - idiag.audio.test 
        /// </summary>
        /// <param name="diagnosticType">Input type to check</param>
        /// <returns></returns> 
        private string GetTestKey(AudioDiagnosticType diagnosticType)
        {
            // As with the name, every non-Input type maps to the output key.
            return diagnosticType == AudioDiagnosticType.Input ? "idiag.audio.input.test" : "idiag.audio.output.test";
        }
        #endregion

        #region RunTest
        /// <summary>
        /// Get Audio Input Test [Microphone In iPPR]
        /// </summary>
        /// <returns>Returns only Audio Microphone Test as it is the only test applicable</returns>
        private List<DIAGNOSTIC_INFO> GetAudioInputDiagnostics()
        {
            try
            {
                // The input side has one subtest, identified by InputAudioTest.
                return new List<DIAGNOSTIC_INFO>()
                {
                    new DIAGNOSTIC_INFO("Microphone Functional Test", "D1610", (int)AudioTests.InputAudioTest, "Audio_Microphone_D1610", true, "idiag.audio.test.AudioMicrophoneTest")
                };
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Get Audio Output Test [In iPPR]
        /// </summary>
        /// <returns>Returns both Speaker test and sound confirmation test</returns>
        private List<DIAGNOSTIC_INFO> GetAudioOutputDiagnostics()
        {
            try
            {
                List<DIAGNOSTIC_INFO> audioDevices = new List<DIAGNOSTIC_INFO>();
                // iPPR gets only the speaker test, TechHub gets the speaker and confirmation
                // tests, and any other consumer gets an empty list, which leads to a NotApplicable
                // result.
                if (DiagnosticConsumer == UIEngine.DiagConsumerEnum.iPPR)
                {
                    audioDevices.Add(new DIAGNOSTIC_INFO("Audio Speaker Test", "D1602", (int)AudioTests.OutputAudioTest, "Audio_Speaker_D1602", true, "idiag.audio.test.AudioSpeakerTest"));
                }
                else if (DiagnosticConsumer == UIEngine.DiagConsumerEnum.TechHub)
                {
                    audioDevices.Add(new DIAGNOSTIC_INFO("Audio Speaker Test", "D1602", (int)AudioTests.OutputAudioTest, "Audio_Speaker_D1602", true, "idiag.audio.test.AudioSpeakerTest"));
                    audioDevices.Add(new DIAGNOSTIC_INFO("Audio Speaker Confirmation Test", "D1615", (int)AudioTests.SoundConfirmationTest, "Audio_SpeakerConfirmation_D1615", true, "idiag.audio.test.AudioSpeakerConfirmationTest"));
                }

                return audioDevices;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Start UI Progress Monitoring, Input Output Tests.
        /// </summary>
        private async Task<AudioDiagnosticResult> RunTestAsync(AudioDiagnosticArguments arguments, string itemId, IProgress<ProgressUpdate> progress, int deviceIndex, int totalDeviceCount, CancellationToken cancellationToken)
        {
            var diagnosticType = arguments.GetDiagnosticType();

            // The result starts as failed with an empty string and is only replaced by
            // EvaluateOverallResult below.
            AudioDiagnosticResult result = new()
            {
                DiagnosticType = diagnosticType,
                OverallResult = new()
                {
                    Iteration = 1,
                    TotalIterations = 1,
                    Result = false,
                    ResultString = string.Empty
                }
            };

            // One ProgressUpdate is reused and mutated across subtests; each report sends a clone
            // so later changes do not alter updates already sent.
            var progressData = new ProgressUpdate
            {
                OverallProgress = 0,
                Progress = 0,
                StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow),
                Result = ResultType.Unknown,
                ResultKey = GetMappedResultKey(ResultType.Unknown),
                TestName = GetTestName(diagnosticType),
                TestKey = GetTestKey(diagnosticType),
                DeviceId = itemId
            };
            // Task.Run with the token does not start the work at all if the token is already
            // cancelled.
            return await Task.Run(async () =>
            {
                try
                {
                    // Initial 0% update for the device before any subtest starts.
                    progress?.Report(progressData.Clone());

                    _log.Debug($"{nameof(AudioInputOutputDiagnostic)}: Starting execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");
                    List<string> subTestResults = new List<string>();
                    List<string> subTestErrorCodes = new List<string>();

                    bool anyTestRan = false;

                    int subtestIndex = 0;

                    // Populating tests
                    List<DIAGNOSTIC_INFO> subTests = new();
                    // Every non-Input type, Invalid included, takes the output branch.
                    if (diagnosticType == AudioDiagnosticType.Input)
                    {
                        subTests = GetAudioInputDiagnostics();
                    }
                    else
                    {
                        subTests = GetAudioOutputDiagnostics();
                    }

                    // Filter subtests based on SubTests in arguments
                    if (_uiEngineInterfaceProxy is not null)
                    {
                        // A null or empty SubTests list leaves every subtest in place; otherwise
                        // only subtests whose key matches a requested key, ignoring case, are
                        // kept.
                        if (arguments.SubTests?.Count > 0)
                        {
                            subTests = subTests.Where(subtest => arguments.SubTests.Any(subtestConfig => string.Equals(subtestConfig.Key, subtest.DiagTestKey, StringComparison.OrdinalIgnoreCase))).ToList();
                            _log.Info("Applied filter on the SubTests");

                            // After filtering the subtests report the ones that are not supported.
                            foreach (var subTestInfo in arguments.SubTests)
                            {
                                // Keys are compared ignoring case, as in the filter above.
                                if (!subTests.Where(s => string.Equals(s.DiagTestKey, subTestInfo.Key, StringComparison.OrdinalIgnoreCase)).Any())
                                {
                                    // Each requested key with no remaining subtest adds a
                                    // NotSupported entry to subTestResults and gets its own
                                    // progress update.
                                    string noResult = "NotSupported";
                                    subTestResults.Add(GetMappedResultKey(ResultType.NotSupported));
                                    SendNotSupportedProgressUpdate(progress,
                                                                   "NotApplicable",
                                                                   subTestInfo.Key,
                                                                   noResult,
                                                                   "NotApplicable");
                                }
                            }
                        }

                        // When the count is zero the loop below never runs, so the division by
                        // subtestCounts is never reached.
                        int subtestCounts = subTests.Count();

                        foreach (var subTestData in subTests)
                        {
                            subtestIndex++;
                            // Per-subtest fields are reset so values from the previous subtest do
                            // not leak into this update.
                            progressData.StartTime = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow);
                            progressData.TestName = subTestData.DiagTestName;
                            progressData.TestKey = subTestData.DiagTestKey;
                            progressData.Progress = 0;
                            progressData.Result = default;
                            progressData.Duration = null;
                            progressData.StatusCode = subTestData.DiagId;
                            progressData.REKey = subTestData.REKey;
                            progress?.Report(progressData.Clone());
                            // The UI receives the unprefixed wrapper item ID from the map, the
                            // subtest id and the cancellation token.
                            await _uiEngineInterfaceProxy.InvokeUI(IdmName, (ushort)subTestData.SubTestId, GetItemIdMappedValue(itemId), null, cancellationToken);
                            _log.Debug($"{nameof(AudioInputOutputDiagnostic)}:{ progressData.TestKey } REKey : {progressData.REKey}");
                            string testStatus = string.Empty;
                            // Polls once a second until the UI reports a non-empty status. There
                            // is no timeout; cancelling the token ends the wait with an exception.
                            while (testStatus == string.Empty)
                            {
                                await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
                                testStatus = await _uiEngineInterfaceProxy.GetTestStatus();
                            }
                            // The status string from the UI is mapped to a result type and its key
                            // before the update is sent.
                            progressData.Result = GetMappedResultType(testStatus);
                            progressData.ResultKey = GetMappedResultKey(progressData.Result);
                            progressData.Duration = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow) - progressData.StartTime;
                            progressData.Progress = 100;
                            // Integer division first: with 2 subtests each adds 50, giving 50 then
                            // 100; with 3 each adds 33, ending at 99, and the finally block lifts
                            // the last device to 100.
                            int? overallProgress = (subtestIndex * (100 / subtestCounts));
                            // The device's share is divided by the device count, e.g. 2 devices
                            // with 1 subtest each add 100 / 2 = 50 per device on top of the
                            // carried value.
                            progressData.OverallProgress = this.lastOverallProgressReported + (overallProgress / totalDeviceCount);

                            if (subtestIndex == subtestCounts)
                            {
                                // On the last subtest, the update is marked completed when more
                                // devices follow or when the overall percentage reached exactly
                                // 100.
                                if (deviceIndex < totalDeviceCount || progressData.OverallProgress == 100)
                                {
                                    progressData.IsDiagnosticCompleted = true;
                                }
                            }
                            subTestResults.Add(testStatus);
                            // A null error-code list from the proxy is replaced by an empty one.
                            subTestErrorCodes.AddRange(await _uiEngineInterfaceProxy.GetTestErrorCodes() ?? new List<string>());
                            progress?.Report(progressData.Clone());
                            _log.Debug($"{nameof(AudioInputOutputDiagnostic)}: Current execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done");
                            anyTestRan = true;
                        }
                    }
                    // Carries this device's final percentage into the next RunTestAsync call.
                    this.lastOverallProgressReported = progressData.OverallProgress;
                    // Results count only when a subtest actually ran, so NotSupported entries
                    // alone fall to the NotApplicable branch.
                    if (anyTestRan && subTestResults.Count > 0)
                    {
                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(subTestResults);
                    }
                    else
                    {
                        progressData.Result = ResultType.NotApplicable;
                        progressData.ResultKey = GetMappedResultKey(ResultType.NotApplicable);
                        // Sets the overall percentage to this device's share, e.g. device 2 of 4
                        // gives 50.
                        progressData.OverallProgress = lastOverallProgressReported = (int)(deviceIndex * 1.0 / totalDeviceCount * 100.0);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                        (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    }

                    subTestResults = null;
                    subTestErrorCodes = null;
                }
                catch (Exception ex)
                {
                    // Reached for any failure, including cancellation during the status polling
                    // and an item ID missing from the map.
                    progressData.Result = ResultType.Exception;
                    progressData.ResultKey = GetMappedResultKey(progressData.Result);
                    // As in the NotApplicable branch, the device's share is stored so the finally
                    // block reports it.
                    lastOverallProgressReported = (int)(deviceIndex * 1.0 / totalDeviceCount * 100.0);
                    // Read in the finally block, which reports the failure and then clears the
                    // flag.
                    hasExceptionOccured = true;
                    (result.OverallResult.ResultString, result.OverallResult.Result) = EvaluateOverallResult(new List<string> { progressData.ResultKey });
                    _log.Error(ErrorMessage).Debug("The Audio diagnostic failed: " + ex.Message);
                }
                finally
                {
                    // Only the last device can force completion to 100, and only when no exception
                    // occurred.
                    if (deviceIndex == totalDeviceCount)
                    {
                        if (progressData.OverallProgress != 100 && !hasExceptionOccured)
                        {
                            progressData.IsDiagnosticCompleted = true;
                            progressData.OverallProgress = 100;
                            progress?.Report(progressData.Clone());
                        }
                    }

                    // An exception always ends with a completed update carrying the Exception
                    // result and the last stored percentage.
                    if (hasExceptionOccured)
                    {
                        progressData.OverallProgress = lastOverallProgressReported;
                        progressData.Result = ResultType.Exception;
                        progressData.ResultKey = GetMappedResultKey(ResultType.Exception);
                        progressData.IsDiagnosticCompleted = true;
                        progress?.Report(progressData.Clone());
                    }

                    // Cleared so the next device starts without the flag.
                    hasExceptionOccured = false;
                    _log.Info($"{nameof(AudioInputOutputDiagnostic)}: Completed execution of {nameof(RunTestAsync)}: {progressData.OverallProgress}% done with result {result.OverallResult.ResultString}");
                }
                // The result is returned whether the subtests succeeded or failed; exceptions are
                // not rethrown.
                return result;
            }, cancellationToken);
        }
        #endregion
    }
}
