/*
 * Builds an offline eval kit device that reports itself as non-communicative and assembles its
 * parameter tree locally. If the constructor is given addInterfaces, it adds an emitter and a
 * four-channel UDP detector. A detector group keeps the detector parameters that do not start with
 * "channel", plus ChannelCount, at top level. Its per-channel parameters go into channel subgroups
 * by id prefix, and UDP detectors also get a PTC subgroup. The device manager also calls
 * AddChannels to rebuild an existing detector's subgroups.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LanriRen.Serial.Devices.Implementation;
using LanriRen.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;

namespace ElbeLix.EvalKit.Serial.Core
{
    internal class EvalKitDummyDevice : EvalKitDevice
    {
        public EvalKitDummyDevice(Args args, ILocalizationService localizationService, bool addInterfaces) : base(args, localizationService)
        {
            if (addInterfaces)
            {
                LoadInterfaceBoards();
            }
        }

        /// <summary>
        /// Overridden to false so the device is marked as having no live communication.
        /// </summary>
        public override bool IsCommunicative => false;


        /// <summary>
        /// creation of dummy interface boards for emitter and detector
        /// </summary>
        public void LoadInterfaceBoards()
        {
            // Setup EIB
            AddEmitter(new byte[0], false);

            // Setup DIB4
            AddDetector(new byte[0], DetectorType.UDP, 4);

        }

        /// <summary>
        /// Parameters are fetched with an empty address, while the group itself carries the given
        /// address.
        /// </summary>
        protected void AddDetector(byte[] address, DetectorType detectorType, int channelCount)
        {
            List<IBaseParameter> mainParameters = GetDetectorParameters(new byte[0]);
            // The filter drops per-channel parameters but keeps ChannelCount even though its id
            // may share the "channel" prefix.
            ParameterGroup detector = new ParameterGroup { Address = address, Id = "detector", Translation = () => _localizationService.GetString(() => Names.Detector), ParameterGroupType = ParameterGroupType.Detector, Parameters = mainParameters.Where(x => !x.Id.StartsWith("channel") || x.Id == ParameterNameLists.DetectorParameterIds.ChannelCount).ToList(), ParameterSubGroups = new List<ParameterGroup>() };
            // Each parameter gets a back-reference to its owning group.
            detector.Parameters.ForEach(x => x.ParentParameterGroup = detector);
            // Setup DIB device
            AddChannels(detector, address, detectorType, channelCount);
            // The detector is added only after its channel subgroups are built.
            ParameterGroups.Add(detector);
        }


        /// <summary>
        /// Replaces ParameterSubGroups outright, so a second call drops earlier channels and PTC;
        /// zero or a negative count gives no channels, and counts above four give four.
        /// </summary>
        public void AddChannels(ParameterGroup detector, byte[] address, DetectorType detectorType, int channelCount)
        {
            detector.ParameterSubGroups = new List<ParameterGroup>();
            List<IBaseParameter> mainParameters = GetDetectorParameters(new byte[0]);
            if (channelCount > 0)
            {
                // Each threshold adds one more channel, for example channelCount 2 passes the
                // first two checks and yields channel1 and channel2.
                var ch1parameters = mainParameters.Where(x => x.Id.StartsWith("channel1")).ToList();
                ParameterGroup channel1 = new ParameterGroup { Address = address, Id = "channel1", ParentParameterGroup = detector, Translation = () => _localizationService.GetString(() => Names.Channel1), ParameterGroupType = ParameterGroupType.Channel, Parameters = GetCHParameters(new byte[0], ch1parameters) };
                // The new channel group becomes the parent of its own parameters, not the
                // detector.
                channel1.Parameters.ForEach(x => x.ParentParameterGroup = channel1);
                detector.ParameterSubGroups.Add(channel1);
            }

            if (channelCount > 1)
            {
                var ch2parameters = mainParameters.Where(x => x.Id.StartsWith("channel2")).ToList();
                ParameterGroup channel2 = new ParameterGroup { Address = address, Id = "channel2", ParentParameterGroup = detector, Translation = () => _localizationService.GetString(() => Names.Channel2), ParameterGroupType = ParameterGroupType.Channel, Parameters = GetCHParameters(new byte[0], ch2parameters) };
                channel2.Parameters.ForEach(x => x.ParentParameterGroup = channel2);
                detector.ParameterSubGroups.Add(channel2);
            }

            if (channelCount > 2)
            {
                var ch3parameters = mainParameters.Where(x => x.Id.StartsWith("channel3")).ToList();
                ParameterGroup channel3 = new ParameterGroup { Address = address, Id = "channel3", ParentParameterGroup = detector, Translation = () => _localizationService.GetString(() => Names.Channel3), ParameterGroupType = ParameterGroupType.Channel, Parameters = GetCHParameters(new byte[0], ch3parameters) };
                channel3.Parameters.ForEach(x => x.ParentParameterGroup = channel3);
                detector.ParameterSubGroups.Add(channel3);
            }

            if (channelCount > 3)
            {
                var ch4parameters = mainParameters.Where(x => x.Id.StartsWith("channel4")).ToList();
                ParameterGroup channel4 = new ParameterGroup { Address = address, Id = "channel4", ParentParameterGroup = detector, Translation = () => _localizationService.GetString(() => Names.Channel4), ParameterGroupType = ParameterGroupType.Channel, Parameters = GetCHParameters(new byte[0], ch4parameters) };
                channel4.Parameters.ForEach(x => x.ParentParameterGroup = channel4);
                detector.ParameterSubGroups.Add(channel4);
            }

            //PTC only collect supported by UDP detectors, therefore only UDP detectors has PTC parameters
            if (detectorType == DetectorType.UDP)
            {
                // Added after the channel groups, so PTC always comes last among the subgroups.
                ParameterGroup ptc = new ParameterGroup
                {
                    Address = address,
                    Id = "ptc",
                    ParentParameterGroup = detector,
                    Translation = () => _localizationService.GetString(() => Names.PTC),
                    ParameterGroupType = ParameterGroupType.PTC,
                    Parameters = GetPTCParameters(new byte[0])
                };
                // As with the channels, the PTC parameters point to their own subgroup.
                ptc.Parameters.ForEach(x => x.ParentParameterGroup = ptc);
                detector.ParameterSubGroups.Add(ptc);

            }

        }


    }
}
