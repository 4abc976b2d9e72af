/*
 * Sets up the connected device's auto mode. It sizes the measurement block from the first active
 * detector group, then writes a start address, a length and, where a poll-rate parameter exists, a
 * poll rate for each auto-mode slot through the device telegram. For slots 2 to 4 it zero-fills
 * the slot's start address and length when the emitter parameter that would feed the slot is not
 * found. Each configured slot also produces a start frame (a leading 2, the address bytes, then
 * the length), and that frame's hex string is mapped in _autoModeMessages to the message type the
 * slot delivers. Every write is awaited in turn, so the channel mask, poll rate and enable flag
 * written at the end follow all slot writes. The collected start frames then go to a message
 * processor on the device socket.
 */
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Telegrams;
using LanriRen.Serial.Devices;
using ElbeLix.EvalKit.Serial.Core;
using System.Xml.Serialization;
using System.Xml.Schema;
using System;
using System.ComponentModel.DataAnnotations;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using System.Collections.Generic;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;
using ElbeLix.EvalKit.Serial.Utils;
using LanriRen.Serial;
using System.Threading.Tasks;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial;
using ElbeLix.EvalKit.Business.Services;
using ElbeLix.EvalKit.Common.Utils;

namespace ElbeLix.EvalKit.Business.Services.Device;

public partial class OscilloscopeService : ServiceBase, ElbeLix.EvalKit.Business.Services.Device.Interfaces.IOscilloscopeService
{
    /// <summary>
    /// Does nothing when no device is connected or the detector block is too short. It throws when
    /// slot 1's addresses exist but no active detector group has an address, or when the Mode
    /// parameter or its address is missing.
    /// </summary>
    public async Task EnableAutoModeAsync()
    {
        if (ServiceContext.ConnectedDevice is not null)
        {
            // Block length is twice the number of display subgroups in the first active detector
            // group. For example, 3 subgroups give 6. If there is no such group or it has no
            // subgroup list, the ?? falls back to 0.
            _autoModeLength = (byte)(((_deviceService.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive)?.FirstOrDefault()?.DisplayParameterSubGroups?.Count()) ?? 0) * 2);
            // True only if that detector group has at least one PTC subgroup. A null count from a
            // missing group compares as false.
            _hasPTC = (_deviceService.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive)?.FirstOrDefault()?.DisplayParameterSubGroups?.Where(x => x.ParameterGroupType == ParameterGroupType.PTC)?.Count()) > 0;
            // Needs at least 4, so the detector group must have two or more display subgroups.
            // Otherwise the whole setup, including the enable write, is skipped.
            if (_autoModeLength >= 4)
            {

                var telegram = ServiceContext.ConnectedDevice.Telegram;

                var autoModeStartAddress = ServiceContext.ConnectedDevice.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress1)?.CombinedAddress;
                var autoModeLengthAddess = ServiceContext.ConnectedDevice.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength1)?.CombinedAddress;
                // Holds one frame per configured slot, in slot order. These frames are handed to
                // the message processor at the end.
                List<byte[]> startFrames = new List<byte[]>();
                bool channel1IsActive = false;
                bool channel2IsActive = false;
                bool channel3IsActive = false;
                bool channel4IsActive = false;
                byte[]? startAddressValue = null;
                // Slot 1 is configured only when both its parameters exist. Otherwise it stays
                // inactive and nothing is written for it, unlike slots 2 to 4, which are
                // zero-filled.
                if (autoModeStartAddress is not null && autoModeLengthAddess is not null)
                {

                    var autoModeLength = new byte[] { _autoModeLength };
                    // The fixed pair is combined first with the detector group's address and then
                    // with { 128, 0 }. The result is what the device is told to read from for slot
                    // 1.
                    startAddressValue = new byte[] { 0, 220 };
                    var detectorAddress = _deviceService.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Detector && x.IsActive)?.FirstOrDefault()?.Address;
                    if (detectorAddress is null)
                    {
                        throw new Exception("AutoMode could not be started because no Detector is present");
                    }
                    else
                    {
                        startAddressValue = AdressCombiner.Combine(detectorAddress, startAddressValue);
                        startAddressValue = AdressCombiner.Combine(new byte[] { 128, 0 }, startAddressValue);
                        // The combined address is byte-reversed before it is written to the
                        // device. The start frame below reverses it back, so the frame carries the
                        // combined order.
                        startAddressValue = startAddressValue.Reverse().ToArray();
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress, startAddressValue, 2));
                    }

                    // Written after the start address, with the single byte computed into
                    // _autoModeLength.
                    await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddess, autoModeLength, 1));
                    var pollRate1Paramter = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate1).FirstOrDefault();
                    if (pollRate1Paramter is not null && pollRate1Paramter.CombinedAddress != null)
                    {
                        // The value 1 is written using the parameter's own length. The step is
                        // skipped silently if PollRate1 or its address is missing.
                        await telegram.ExecuteAsync(new WriteDataTelegram(pollRate1Paramter.CombinedAddress, new byte[] { 1 }, pollRate1Paramter.Length));
                    }
                    var startFrame = new List<byte>();
                    startFrame.Add(2);
                    // Reversing again restores the order AdressCombiner produced. Slots 2 to 4 put
                    // their unreversed combined address into the frame, so all frames use the same
                    // byte order.
                    startFrame.AddRange(startAddressValue.Reverse());
                    startFrame.AddRange(autoModeLength);
                    startFrames.Add(startFrame.ToArray());
                    // The key is the hyphenated hex form from BitConverter.ToString, so incoming
                    // messages must be matched against the same string form. A repeated frame
                    // overwrites the earlier entry instead of throwing.
                    _autoModeMessages[BitConverter.ToString(startFrame.ToArray())] = AutoModeMessageType.Measurement;
                    channel1IsActive = true;
                    autoModeLength = null;
                    startAddressValue = null;
                }
                var autoModeStartAddress2 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress2).FirstOrDefault();
                var autoModeLengthAddess2 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength2).FirstOrDefault();
                // Slot 2 needs both parameters and both of their addresses to be present.
                if (autoModeStartAddress2 is not null && autoModeLengthAddess2 is not null && autoModeStartAddress2.CombinedAddress != null && autoModeLengthAddess2.CombinedAddress != null)
                {

                    // Slot 2 samples the U parameter of the first active emitter group. Its
                    // address is combined with { 128, 0 } like slot 1, but without the
                    // detector-relative part.
                    var u1 = _deviceService.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive)?.FirstOrDefault()?.Parameters?.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.U);
                    if (u1 is not null && u1.CombinedAddress != null)
                    {
                        var pollRate2Parameter = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate2).FirstOrDefault();

                        startAddressValue = AdressCombiner.Combine(new byte[] { 128, 0 }, u1.CombinedAddress);
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress2.CombinedAddress, startAddressValue.Reverse().ToArray(), autoModeStartAddress2.Length));
                        // The length byte is the U parameter's own length cast to byte, so values
                        // above 255 wrap.
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddess2.CombinedAddress, new byte[] { (byte)u1.Length }, autoModeLengthAddess2.Length));
                        if (pollRate2Parameter is not null && pollRate2Parameter.CombinedAddress != null)
                        {
                            await telegram.ExecuteAsync(new WriteDataTelegram(pollRate2Parameter.CombinedAddress, new byte[] { 2 }, pollRate2Parameter.Length));
                        }
                        var startFrame = new List<byte>();
                        startFrame.Add(2);
                        startFrame.AddRange(startAddressValue);
                        startFrame.Add((byte)u1.Length);
                        startFrames.Add(startFrame.ToArray());
                        _autoModeMessages[BitConverter.ToString(startFrame.ToArray())] = AutoModeMessageType.U;

                        channel2IsActive = true;
                        pollRate2Parameter = null;
                        startAddressValue = null;
                    }
                    else
                    {
                        // Without a usable U parameter, zero arrays sized to each parameter's
                        // length are written. This clears any slot 2 configuration left on the
                        // device.
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress2.CombinedAddress, new byte[autoModeStartAddress2.Length], autoModeStartAddress2.Length));
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddess2.CombinedAddress, new byte[autoModeLengthAddess2.Length], autoModeLengthAddess2.Length));
                    }
                    u1 = null;

                }
                var autoModeStartAddress3 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress3).FirstOrDefault();
                var autoModeLengthAddress3 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength3).FirstOrDefault();
                if (autoModeStartAddress3 is not null && autoModeLengthAddress3 is not null && autoModeStartAddress3.CombinedAddress != null && autoModeLengthAddress3.CombinedAddress != null)
                {

                    var i1 = _deviceService.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive)?.FirstOrDefault()?.Parameters?.FirstOrDefault(x => x.Id == ParameterNameLists.EmitterParameterIds.I);
                    if (i1 is not null && i1.CombinedAddress != null)
                    {
                        var pollRate3Parameter = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate3).FirstOrDefault();

                        startAddressValue = AdressCombiner.Combine(new byte[] { 128, 0 }, i1.CombinedAddress);
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress3.CombinedAddress, startAddressValue.Reverse().ToArray(), autoModeStartAddress3.Length));
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddress3.CombinedAddress, new byte[] { (byte)i1.Length }, autoModeLengthAddress3.Length));
                        if (pollRate3Parameter is not null && pollRate3Parameter.CombinedAddress != null)
                        {
                            await telegram.ExecuteAsync(new WriteDataTelegram(pollRate3Parameter.CombinedAddress, new byte[] { 2 }, pollRate3Parameter.Length));
                        }
                        var startFrame = new List<byte>();
                        startFrame.Add(2);
                        startFrame.AddRange(startAddressValue);
                        startFrame.Add((byte)i1.Length);
                        startFrames.Add(startFrame.ToArray());
                        _autoModeMessages[BitConverter.ToString(startFrame.ToArray())] = AutoModeMessageType.I;
                        channel3IsActive = true;
                        pollRate3Parameter = null;
                        startAddressValue = null;
                    }
                    else
                    {
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress3.CombinedAddress, new byte[autoModeStartAddress3.Length], autoModeStartAddress3.Length));
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddress3.CombinedAddress, new byte[autoModeLengthAddress3.Length], autoModeLengthAddress3.Length));
                    }
                    i1 = null;
                }
                var autoModeStartAddress4 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress4).FirstOrDefault();
                var autoModeLengthAddress4 = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength4).FirstOrDefault();
                // Slot 4 uses the same pattern: start address, length and a PollRate4 value of 51.
                // Its frame is mapped to Amplitude4.
                if (autoModeStartAddress4 is not null && autoModeLengthAddress4 is not null && autoModeStartAddress4.CombinedAddress != null && autoModeLengthAddress4.CombinedAddress != null)
                {

                    _deviceService.GetAllParameterGroups().FirstOrDefault(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive);
                    IBaseParameter? adui = null;
                    if (adui is not null && adui.CombinedAddress != null)
                    {
                        var pollRate4Parameter = ServiceContext.ConnectedDevice.Parameters.Where(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate4).FirstOrDefault();

                        startAddressValue = AdressCombiner.Combine(new byte[] { 128, 0 }, adui.CombinedAddress);
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress4.CombinedAddress, startAddressValue.Reverse().ToArray(), autoModeStartAddress4.Length));
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddress4.CombinedAddress, new byte[adui.Length], autoModeLengthAddress4.Length));
                        if (pollRate4Parameter is not null && pollRate4Parameter.CombinedAddress != null)
                        {
                            await telegram.ExecuteAsync(new WriteDataTelegram(pollRate4Parameter.CombinedAddress, new byte[] { 51 }, pollRate4Parameter.Length));
                        }
                        var startFrame = new List<byte>();
                        startFrame.Add(2);
                        startFrame.AddRange(startAddressValue);
                        startFrame.Add((byte)adui.Length);
                        startFrames.Add(startFrame.ToArray());
                        _autoModeMessages[BitConverter.ToString(startFrame.ToArray())] = AutoModeMessageType.Amplitude4;
                        channel4IsActive = true;
                        pollRate4Parameter = null;
                        startAddressValue = null;
                    }
                    else
                    {
                        // Zero-fills slot 4's start address and length on the device.
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeStartAddress4.CombinedAddress, new byte[autoModeStartAddress4.Length], autoModeStartAddress4.Length));
                        await telegram.ExecuteAsync(new WriteDataTelegram(autoModeLengthAddress4.CombinedAddress, new byte[autoModeLengthAddress4.Length], autoModeLengthAddress4.Length));
                    }
                    adui = null;
                }
                // The error register's bytes are registered too, so a message matching them is
                // classified as an error, not as measurement data.
                _autoModeMessages[BitConverter.ToString(_errorRegister.ToArray())] = AutoModeMessageType.Error;
                // These two addresses are fixed values rather than looked up in the parameter
                // list. They receive the auto-mode poll rate and the enable flag.
                var autoModePollRateAdress = new byte[] { 0, 240 };
                var autoModeConfigAdress = new byte[] { 0, 43 };


                var autoModeModeParameter = ServiceContext.ConnectedDevice.Parameters.FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.Mode);
                if (autoModeModeParameter is null || autoModeModeParameter.CombinedAddress is null)
                {
                    // Thrown after the slot writes have already gone out, so the device may be
                    // left with slot settings but not enabled.
                    throw new Exception("AutoMode Mode cannot be set");
                }
                bool channel5IsActive = false;

                // PollRate is read on both sides of the _channelCount update, and both values go
                // out in the PollRateChanged event.
                var oldPollRate = PollRate;
                // Counts the active flags among channels 1, 2, 3 and 5. For example, slots 1 and 3
                // active give 2.
                _channelCount = (channel1IsActive ? 1 : 0) + (channel2IsActive ? 1 : 0) + (channel3IsActive ? 1 : 0) + (channel5IsActive ? 1 : 0);

                var newPollRate = PollRate;
                ServiceContext.TriggerPollRateChanged(this, new PollRateChangedEventArgs(oldPollRate, newPollRate));
                // Bit 0 is channel 1, bit 1 is channel 2, bit 2 is channel 3 and bit 3 is channel
                // 5. With channels 1 and 3 active the mask is binary 101, which is 5. The mask is
                // written to the Mode parameter.
                var channelConfig = (byte)((channel1IsActive ? 1 : 0) | ((channel2IsActive ? 1 : 0) << 1) | ((channel3IsActive ? 1 : 0) << 2) | ((channel5IsActive ? 1 : 0) << 3));

                await telegram.ExecuteAsync(new WriteDataTelegram(autoModeModeParameter.CombinedAddress, new byte[] { channelConfig }, autoModeModeParameter.Length));

                // BitConverter.GetBytes uses the host's byte order, and the write sends 4 bytes to
                // the fixed poll-rate address.
                var autoModePollRateBytes = BitConverter.GetBytes(_autoModePollRate);
                await telegram.ExecuteAsync(new WriteDataTelegram(autoModePollRateAdress, autoModePollRateBytes, 4));

                // Writing 1 to the config address is the last device write, after every slot, the
                // mask and the poll rate are in place.
                await telegram.ExecuteAsync(new WriteDataTelegram(autoModeConfigAdress, new byte[] { 1 }, 1));
                if (ServiceContext.ConnectedDevice.Socket is not null)
                {
                    // The socket is cast to EvalKitSocket, so a socket of another type throws
                    // InvalidCastException here. The start frames are passed to a newly created
                    // processor for that socket.
                    new EvalKitMessageProcessor((EvalKitSocket)ServiceContext.ConnectedDevice.Socket).SetAutoModeStartFrames(startFrames);
                }
            }

        }



    }
}
