/*
 * Lists the devices of one fixed device class and turns each one into an AudioInputOutputDataEx
 * holding an AudioDeviceInfo, then maps those into CommodityDataCommonFormat records. CollectData
 * calls GetAllAudioInputOutputData. That method fills the device list, replaces _validItemIds, and
 * then builds each entry through CreateAudioInputOutputDataEx. The replacement has to come first,
 * because Validate reads that list to set IsTestable. Substrings of the device id
 * ("0.0.1.00000000" for a microphone, "0.0.0.00000000" for a sound card) decide both the
 * description and the commodity type. Errors are logged and end in skipped entries or an empty
 * list, not exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Torritix.TechHub.Common;
using Torritix.TechHub.DiagnosticResults;
using Torritix.TechHub.Plugins;
using Torritix.TechHub.Sdk.Common.Identifiers;
using Torritix.TechHub.Sdk.Common.Utilities.Helpers;
using Torritix.TechHub.Sdk.Common.Utilities.Logging;
using Torritix.TechHub.Sdk.Metadata;
using Torritix.TechHub.TelemetryData;
using Google.Protobuf.WellKnownTypes;
using static Torritix.TechHub.Sdk.Common.Utilities.Helpers.DeviceEnumeration;

// ReSharper disable once CheckNamespace
namespace Torritix.TechHub.Plugins
{

    /// <summary>
    /// Holds one enumerated device: its item id, when it was read, its device details and whether
    /// audio diagnostics can test it.
    /// </summary>
    public class AudioInputOutputDataEx
    {

        public ItemId ItemId { get; set; }

        public DateTimeOffset CollectionTime { get; set; }

        public AudioDeviceInfo Info { get; set; }

        public bool IsTestable { get; set; }

    }
    public class AudioInputOutputRetriever : DebugExProperty, IAudioInputOutputRetriever
    {
        /// <summary>
        /// Device class GUID passed to the enumeration, so every device of this class becomes a
        /// candidate entry.
        /// </summary>
        private const string AudioInputOutputGUID = "{c166523c-fe0c-4a94-a586-f1a80cfbbf3e}";

        private readonly IDtpLog _log;

        // Audio Diag State
        private bool Validate(string itemId)
        {
            // Uses a case-sensitive exact match against the ids from the latest enumeration;
            // before the first enumeration the list is empty, so every device counts as
            // untestable.
            return _validItemIds.Contains(itemId);
        }
        /// <summary>
        /// Replaced as a whole on each enumeration instead of appended to, so stale ids do not
        /// survive.
        /// </summary>
        private List<string> _validItemIds = new List<string>();

        public AudioInputOutputRetriever(IDtpLog log) : base(log)
        {
            _log = log;
        }

        public List<CommodityDataCommonFormat> CollectData(CancellationToken cancellationToken)
        {

            try
            {

                // Cancellation is checked only here; the exception it raises is caught below like
                // any other error, so the caller gets an empty list.
                cancellationToken.ThrowIfCancellationRequested();

                // Null means the enumeration found no devices of the class.
                var audioInputOutputDataExList = GetAllAudioInputOutputData();

                // Return empty data if uninitialized
                if (audioInputOutputDataExList == null || audioInputOutputDataExList.Count == 0)
                {
                    return new List<CommodityDataCommonFormat>();
                }

                List<CommodityDataCommonFormat> dataCommonFormats = new List<CommodityDataCommonFormat>(audioInputOutputDataExList.Count);

                foreach (var audioInputOutputData in audioInputOutputDataExList)
                {
                    // Stays AudioHeadphone when neither marker appears; the microphone marker is
                    // tested first, so an id with both markers counts as AudioMic.
                    CommodityType commodityType = CommodityType.AudioHeadphone;

                    if (audioInputOutputData.ItemId.ToString().Contains("0.0.1.00000000"))
                    {
                        commodityType = CommodityType.AudioMic;
                    }
                    else if (audioInputOutputData.ItemId.ToString().Contains("0.0.0.00000000"))
                    {
                        commodityType = CommodityType.AudioSoundCard;
                    }
                    // A new AudioDiagnosticResult supplies the metadata for every record.
                    var dataCommonFormat = CommodityDataCommonFormat.GetCommonType<AudioDeviceInfo>(new AudioDiagnosticResult().Metadata, audioInputOutputData.Info, audioInputOutputData.ItemId.ToString(), audioInputOutputData.IsTestable, commodityType);

                    dataCommonFormats.Add(dataCommonFormat);
                }
              
                return dataCommonFormats;

            }


            catch (Exception exc)
            {
                // Results already built are thrown away, so any failure yields an empty list
                // rather than a partial one.
                _log.Error(AudioInputOutputDiagnostic.CollectErrorMessage).Debug(exc, nameof(CollectData));
                return new List<CommodityDataCommonFormat>();
            }

        }

        public List<AudioInputOutputDataEx> GetAllAudioInputOutputData()

        {
            List<DeviceInformation> audioInputOutputInfoList = new List<DeviceInformation>();

            // Fills the list passed in rather than returning a new one.
            DeviceEnumeration.GetAllDevInfoForClassGuid(AudioInputOutputGUID, audioInputOutputInfoList);

            if (audioInputOutputInfoList == null || audioInputOutputInfoList.Count == 0)
            {
                return null;
            }

            // Must run before the loop, because CreateAudioInputOutputDataEx calls Validate
            // against this list.
            _validItemIds = new AudioDiagWrapperHelper().GetValidItemIds();

            List<AudioInputOutputDataEx> audioInputOutputDataExList = new List<AudioInputOutputDataEx>(audioInputOutputInfoList.Count);

            foreach (DeviceInformation audioInputOutputInfo in audioInputOutputInfoList)
            {
                AudioInputOutputDataEx audioInputOutputData = CreateAudioInputOutputDataEx(audioInputOutputInfo);

                // Null means the conversion threw; the device is left out and enumeration carries
                // on.
                if (audioInputOutputData == null)
                {
                    _log.Error(AudioInputOutputDiagnostic.ErrorMessage).Debug("GetAllAudioInputOutputData: Fail to get this product " + audioInputOutputInfo.DeviceId + " info, skip to next.");
                    continue;
                }

                audioInputOutputDataExList.Add(audioInputOutputData);
            }

            return audioInputOutputDataExList;
        }
        private AudioInputOutputDataEx CreateAudioInputOutputDataEx(DeviceInformation audioInputOutputInfo)
        {
            try
            {
                // The driver name is queried only when the device reports a service, otherwise it
                // stays null.
                string driverName = string.IsNullOrEmpty(audioInputOutputInfo.Service) ? null : WmiQueryHelper.QuerySystemDriverProperty(audioInputOutputInfo.Service);

                string deviceId = audioInputOutputInfo.DeviceId;
                // The endpoint id runs from the first "{" to the end, so "X\{a}.{b}" gives
                // "{a}.{b}"; with no "{" the index is -1, Substring throws, and the catch returns
                // null.
                int guidStart = audioInputOutputInfo.DeviceId.IndexOf("{");
                string endpointId = deviceId.Substring(guidStart, deviceId.Length - guidStart);

                // The item id adds a "Sound_" prefix, but IsTestable is matched on the bare
                // endpoint id; an empty HardwareIds list throws and ends in null, and SpecifyKind
                // relabels the driver date as UTC without shifting it, which
                // Timestamp.FromDateTime requires.
                AudioInputOutputDataEx audioInputOutputData = new AudioInputOutputDataEx
                {
                    ItemId = new ItemId("Sound_" + endpointId),

                    IsTestable = Validate(endpointId),

                    CollectionTime = DateTimeOffset.UtcNow,

                    Info = new AudioDeviceInfo
                    {
                        Manufacturer = audioInputOutputInfo.Manufacturer,
                        Model = audioInputOutputInfo.Description,
                        Name = audioInputOutputInfo.Name,
                        DeviceInstanceId = audioInputOutputInfo.DeviceId,
                        ClassGuid = audioInputOutputInfo.ClassGuid,
                        HardwareId = audioInputOutputInfo.HardwareIds[0],
                        DriverName = driverName,
                        DriverVersion = audioInputOutputInfo.DriverVersion,
                        InfName = audioInputOutputInfo.InfFile,
                        DriverProvider = audioInputOutputInfo.DriverProvider,
                        DriverDate = Timestamp.FromDateTime(DateTime.SpecifyKind(audioInputOutputInfo.DriverDate, DateTimeKind.Utc))
                    }
                };
                // Matching here ignores case, and the microphone marker wins over the sound card
                // marker, the same order CollectData uses.
                if (!string.IsNullOrEmpty(audioInputOutputInfo.DeviceId) && audioInputOutputInfo.DeviceId.Contains("0.0.1.00000000", StringComparison.OrdinalIgnoreCase))
                {
                    audioInputOutputData.Info.Description = "Microphone";
                    audioInputOutputData.Info.Capability.Add("Microphone");
                }
                else if (!string.IsNullOrEmpty(audioInputOutputInfo.DeviceId) && audioInputOutputInfo.DeviceId.Contains("0.0.0.00000000", StringComparison.OrdinalIgnoreCase))
                {
                    audioInputOutputData.Info.Capability.Add("SoundCard");
                    audioInputOutputData.Info.Description = "Sound Card";
                }

                return audioInputOutputData;
            }
            catch (Exception exc)
            {
                // The null return tells the caller to skip this device.
                _log.Error(AudioInputOutputDiagnostic.ErrorMessage).Debug(exc);
                return null;
            }
        }
    }
}
