/*
 * Drives AudioInputOutputDiagnostic through the same entry points the agent uses and checks the
 * results against the machine file that the stubs read. The expected ids, commodity types and
 * driver names therefore hold only for that file's contents. RunAsync finds the method marked
 * DiagnosticMethodAttribute by reflection and invokes it, while ListProgress gathers every
 * progress report into _updates. AnsweringUiEngine stands in for the UI engine: it answers each
 * started test from a queue and records the test ids. xUnit builds a new instance of the class for
 * each test, so the update list and the cancellation source start fresh every time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Background;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.AudioIO;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using UIEngine;
using Xunit;

namespace Torritix.TechHub.Plugins.Tests
{
    /// <summary>
    /// Runs the plug-in's jobs as the agent does, on the machine file beside the tests.
    /// </summary>
    public class AudioInputOutputDiagnosticTests
    {
        /// <summary>
        /// The three endpoint ids are expected to appear in the machine file in this order.
        /// </summary>
        private const string Speaker = "Sound_{0.0.0.00000000}.{a1}";
        private const string Microphone = "Sound_{0.0.1.00000000}.{b2}";
        private const string Headphone = "Sound_{0.0.0.00000001}.{c3}";

        private readonly AudioInputOutputDiagnostic _plugin = new AudioInputOutputDiagnostic(null);

        private readonly List<ProgressUpdate> _updates = new List<ProgressUpdate>();

        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();

        [Fact]
        public void GetItemIdsGivesTheActiveEndpointsPrefixed()
        {
            // Assert.Equal on sequences also checks order. Only the speaker and the microphone are
            // expected here, although CollectData below returns the headphone as well.
            Assert.Equal(new[] { Speaker, Microphone }, _plugin.GetItemIds(AudioInputOutputDiagnosticInfo.Guid));
        }

        [Fact]
        public void CollectDataClassifiesTheEndpointsAndLeavesOutAnIdWithoutBrace()
        {
            var records = _plugin.CollectData(CancellationToken.None);

            // The three assertions line up by position: the speaker is a testable sound card with
            // a driver name, the microphone is a testable mic with no driver name, and the
            // headphone is a headphone that is not testable.
            Assert.Equal(new[] { Speaker, Microphone, Headphone }, records.Select(record => record.ItemId));
            Assert.Equal(new[] { CommodityType.AudioSoundCard, CommodityType.AudioMic, CommodityType.AudioHeadphone }, records.Select(record => record.CommodityType));
            Assert.Equal(new[] { true, true, false }, records.Select(record => record.IsTestable));
            Assert.Equal(new[] { "Test Audio Driver", null, null }, records.Select(record => ((AudioDeviceInfo)record.Data).DriverName));
        }

        [Fact]
        public void GetSupportedDiagnosticTypesFollowsTheEndpointId()
        {
            // Each endpoint yields exactly one type. The headphone's type is Invalid, the case the
            // example program filters out.
            Assert.Equal(new Enum[] { AudioDiagnosticType.Input }, _plugin.GetSupportedDiagnosticTypes(Microphone));
            Assert.Equal(new Enum[] { AudioDiagnosticType.Output }, _plugin.GetSupportedDiagnosticTypes(Speaker));
            Assert.Equal(new Enum[] { AudioDiagnosticType.Invalid }, _plugin.GetSupportedDiagnosticTypes(Headphone));
        }

        [Fact]
        public void IsCommodityDiagnosticsSupportedRefusesARemoteSession()
        {
            // SESSIONNAME is process-wide and RDPHelper reads it, so it is saved here and restored
            // in finally to keep other tests unaffected. "RDP-Tcp#0" starts with "RDP-" and so
            // counts as remote, while "Console" does not.
            string sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
            try
            {
                Environment.SetEnvironmentVariable("SESSIONNAME", "RDP-Tcp#0");
                Assert.False(_plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
                Environment.SetEnvironmentVariable("SESSIONNAME", "Console");
                Assert.True(_plugin.IsCommodityDiagnosticsSupported(Environment.ProcessId));
            }
            finally
            {
                Environment.SetEnvironmentVariable("SESSIONNAME", sessionName);
            }
        }

        [Fact]
        public async Task OutputRunForTechHubRunsBothSubtestsAndFollowsTheAnswers()
        {
            // Answers are used in call order, so the first test started gets "Pass" and the second
            // "Fail".
            var uiEngine = new AnsweringUiEngine("Pass", "Fail");

            var results = await RunAsync(new List<string> { Speaker }, AudioDiagnosticType.Output, DiagConsumerEnum.TechHub, uiEngine);

            // The TechHub Output run starts tests 2 and 3. The overall result is Fail because Fail
            // comes before Pass in the base class's severity order, so a single Fail outweighs a
            // Pass and Result is false.
            Assert.Equal(new ushort[] { 2, 3 }, uiEngine.InvokedTests);
            var result = Assert.Single(results);
            Assert.Equal(Speaker, result.ItemId);
            Assert.Equal("Fail", result.Data.OverallResult.ResultString);
            Assert.False(result.Data.OverallResult.Result);
            Assert.Equal(100, _updates.Last().OverallProgress);
            Assert.True(_updates.Last().IsDiagnosticCompleted);
        }

        [Fact]
        public async Task OutputRunForIpprRunsOnlyTheSpeakerTest()
        {
            // Only one answer is queued, so if a second test were started, InvokeUI would throw
            // and the run would not pass.
            var uiEngine = new AnsweringUiEngine("Pass");

            var results = await RunAsync(new List<string> { Speaker }, AudioDiagnosticType.Output, DiagConsumerEnum.iPPR, uiEngine);

            Assert.Equal(new ushort[] { 2 }, uiEngine.InvokedTests);
            Assert.True(Assert.Single(results).Data.OverallResult.Result);
        }

        [Fact]
        public async Task RequestedSubtestThatTheDeviceDoesNotOfferIsReportedNotSupported()
        {
            // With no answers, any InvokeUI call throws, so an empty InvokedTests list shows that
            // no UI test started. The requested speaker key must still produce a NotSupported
            // update for the microphone.
            var uiEngine = new AnsweringUiEngine();

            await RunAsync(new List<string> { Microphone }, AudioDiagnosticType.Input, DiagConsumerEnum.TechHub, uiEngine, "idiag.audio.test.AudioSpeakerTest");

            Assert.Empty(uiEngine.InvokedTests);
            Assert.Contains(_updates, update => update.TestKey == "idiag.audio.test.AudioSpeakerTest" && update.ResultKey == "NotSupported");
        }

        [Fact]
        public async Task RequestedDeviceThatIsNotTestableGetsAnUpdateAndNoResult()
        {
            // The headphone is not testable, so the run is expected to return no result and only
            // one update, which names the device and is marked completed.
            var results = await RunAsync(new List<string> { Headphone }, AudioDiagnosticType.Output, DiagConsumerEnum.TechHub, new AnsweringUiEngine());

            Assert.Empty(results);
            var update = Assert.Single(_updates);
            Assert.Equal(Headphone, update.DeviceId);
            Assert.True(update.IsDiagnosticCompleted);
        }

        [Fact]
        public async Task UiEngineThatThrowsEndsTheDeviceWithException()
        {
            // With no answers queued, InvokeUI throws InvalidOperationException. The device's
            // result and its last update are expected to be Exception rather than the error
            // escaping the run.
            var results = await RunAsync(new List<string> { Microphone }, AudioDiagnosticType.Input, DiagConsumerEnum.TechHub, new AnsweringUiEngine());

            Assert.Equal("Exception", Assert.Single(results).Data.OverallResult.ResultString);
            Assert.Equal(ResultType.Exception, _updates.Last().Result);
            Assert.True(_updates.Last().IsDiagnosticCompleted);
        }

        [Fact]
        public async Task CancellingWhileTheUiEngineHasNoStatusEndsTheDeviceWithException()
        {
            // The answer "" is the status that means the test is still running, so the run can end
            // only through the cancellation after one second. WaitAsync makes the test fail with a
            // TimeoutException if the run does not stop within ten seconds.
            _cancellation.CancelAfter(TimeSpan.FromSeconds(1));

            var results = await RunAsync(new List<string> { Microphone }, AudioDiagnosticType.Input, DiagConsumerEnum.TechHub, new AnsweringUiEngine(string.Empty)).WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal("Exception", Assert.Single(results).Data.OverallResult.ResultString);
        }

        /// <summary>
        /// Calls the method marked [DiagnosticMethod], as the agent does.
        /// </summary>
        private async Task<List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>> RunAsync(List<string> itemIds, AudioDiagnosticType type, DiagConsumerEnum consumer, uiEngineServerInterfaces uiEngine, params string[] subTestKeys)
        {
            // Unlike the example program, the ids are passed as given, without being grouped by
            // supported type.
            var arguments = new AudioDiagnosticArguments
            {
                DiagnosticType = type,
                DiagConsumer = consumer,
                UiEngineInterfaceProxy = uiEngine,
                SubTests = subTestKeys.Select(key => new SubTestConfig { Key = key }).ToList(),
                AppProcessId = Environment.ProcessId
            };
            MethodInfo method = typeof(AudioInputOutputDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Single(m => m.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
            return await (Task<List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>>)method.Invoke(_plugin, new object[] { itemIds, arguments, new ListProgress(_updates), _cancellation.Token });
        }

        private class ListProgress : IProgress<ProgressUpdate>
        {
            private readonly List<ProgressUpdate> _updates;

            public ListProgress(List<ProgressUpdate> updates)
            {
                _updates = updates;
            }

            /// <summary>
            /// Reports are appended on the calling thread, unlike Progress&lt;T&gt;, which posts to
            /// a captured context. This way every update is already in the list when the awaited
            /// run returns.
            /// </summary>
            public void Report(ProgressUpdate update) => _updates.Add(update);
        }

        /// <summary>
        /// Ends each started test with the next answer; throws when it has none left.
        /// </summary>
        private class AnsweringUiEngine : uiEngineServerInterfaces
        {
            private readonly Queue<string> _answers;

            /// <summary>
            /// The status starts empty and is replaced by each started test's answer; GetTestStatus
            /// always returns the latest value.
            /// </summary>
            private string _status = string.Empty;

            public AnsweringUiEngine(params string[] answers)
            {
                _answers = new Queue<string>(answers);
            }

            public List<ushort> InvokedTests { get; } = new List<ushort>();

            public Task InvokeUI(string idmName, ushort testId, string itemId, string parameters, CancellationToken token)
            {
                // The check comes before recording, so a call that throws leaves no id in
                // InvokedTests.
                if (_answers.Count == 0)
                {
                    throw new InvalidOperationException("The UI engine is not running.");
                }
                InvokedTests.Add(testId);
                _status = _answers.Dequeue();
                return Task.CompletedTask;
            }

            public Task<string> GetTestStatus() => Task.FromResult(_status);

            public Task<List<string>> GetTestErrorCodes() => Task.FromResult(new List<string>());
        }
    }
}
