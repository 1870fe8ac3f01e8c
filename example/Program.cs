// Does the TechHub agent's part for the audio plug-in: creates it, runs each of its jobs and prints
// what they give. Arguments: an optional consumer (TechHub, iPPR), then the subtest keys to run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Torritix.Client.Framework.Common.Annotations;
using Torritix.TechHub.Background;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Diagnostics.AudioIO;
using Torritix.TechHub.Metadata;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.TelemetryData;
using UIEngine;

// The arguments are copied into a list so that a leading consumer word can be removed, leaving
// only subtest keys.
List<string> subTestKeys = args.ToList();
DiagConsumerEnum consumer = DiagConsumerEnum.TechHub;
// The first argument counts as the consumer only when Enum.TryParse reads it, with case ignored,
// as a DiagConsumerEnum. For example, "ippr key1" runs for iPPR with subtests [key1], while "key1
// key2" keeps TechHub and uses both words as keys. A numeric word such as "1" also parses, here to
// TechHub.
if (subTestKeys.Count > 0 && Enum.TryParse(subTestKeys[0], true, out DiagConsumerEnum named))
{
    consumer = named;
    subTestKeys.RemoveAt(0);
}

var plugin = new AudioInputOutputDiagnostic(null);
// The printed name and version come from the PluginAttribute on the plug-in class.
var pluginInfo = typeof(AudioInputOutputDiagnostic).GetCustomAttribute<PluginAttribute>();
Console.WriteLine($"{pluginInfo.Name} {pluginInfo.Version}");

var records = plugin.CollectData(CancellationToken.None);
foreach (var record in records)
{
    // The cast expects every record's Data to be an AudioDeviceInfo; any other type throws
    // InvalidCastException here.
    var device = (AudioDeviceInfo)record.Data;
    Console.WriteLine($"Device {record.ItemId}: {record.CommodityType}, testable {record.IsTestable}, name {device.Name}, driver {device.DriverName}");
}
Console.WriteLine("Item ids: " + string.Join(", ", plugin.GetItemIds(AudioInputOutputDiagnosticInfo.Guid)));

int processId = Environment.ProcessId;
// The current process id is used both for this check and as AppProcessId. When the check fails,
// the devices have already been listed but no diagnostic runs.
if (!plugin.IsCommodityDiagnosticsSupported(processId))
{
    Console.WriteLine("Audio diagnostics are not supported in this session.");
    return;
}

// Single requires exactly one instance method, public or not, to carry DiagnosticMethodAttribute;
// none or several throws.
MethodInfo runDiagnostic = typeof(AudioInputOutputDiagnostic).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
    .Single(method => method.GetCustomAttribute<DiagnosticMethodAttribute>() != null);
// Each record's id is paired with each type it supports, Invalid pairs are dropped, and the ids
// are grouped by type so that each type runs once. For example, a speaker giving Output, a
// microphone giving Input and a headphone giving Invalid make two runs, Output [speaker] and Input
// [microphone]. Records that are not testable are still included.
var itemIdsByType = records
    .SelectMany(record => plugin.GetSupportedDiagnosticTypes(record.ItemId).Select(type => (Type: (AudioDiagnosticType)type, record.ItemId)))
    .Where(entry => entry.Type != AudioDiagnosticType.Invalid)
    .GroupBy(entry => entry.Type, entry => entry.ItemId);

foreach (var itemIds in itemIdsByType)
{
    Console.WriteLine($"Running the {itemIds.Key} diagnostic for {consumer}");
    var arguments = new AudioDiagnosticArguments
    {
        DiagnosticType = itemIds.Key,
        DiagConsumer = consumer,
        UiEngineInterfaceProxy = new ConsoleUiEngine(),
        SubTests = subTestKeys.Select(key => new SubTestConfig { Key = key }).ToList(),
        AppProcessId = processId
    };
    // Invoke returns object, so the result is cast to the method's task type. The array must
    // follow its parameter order: item ids, arguments, progress, token. Each group is awaited
    // before the next one starts.
    var run = (Task<List<DiagnosticsDatatypeItem<AudioDiagnosticResult>>>)runDiagnostic.Invoke(plugin, new object[] { itemIds.ToList(), arguments, new ConsoleProgress(), CancellationToken.None });
    foreach (var result in await run)
    {
        Console.WriteLine($"Result {result.ItemId}: {result.Data.OverallResult.ResultString}, passed {result.Data.OverallResult.Result}");
    }
}

/// <summary>
/// Prints each progress update when it is reported.
/// </summary>
class ConsoleProgress : IProgress<ProgressUpdate>
{
    public void Report(ProgressUpdate update)
    {
        Console.WriteLine($"Progress: {update.TestName} | {update.DeviceId} | {update.Progress}% | overall {update.OverallProgress}% | {update.ResultKey} | completed {update.IsDiagnosticCompleted}");
    }
}
