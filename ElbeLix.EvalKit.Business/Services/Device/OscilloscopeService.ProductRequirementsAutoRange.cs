/*
 * Configures the oscilloscope from the resolved product requirements, and searches each data
 * channel for a gain and offset step at which the captured signal fits the display range.
 * ActivateOscilloscope writes capture addresses, lengths, poll rates and modes into active Signal
 * parameter groups. AutoRanges picks the data channels, drives each channel's gain and offset to
 * their maximum and starts NextAutoRangeStep on a background task. NextAutoRangeStep fetches
 * captures, analyses them through ServiceContext.ExchangeData and calls itself with a new step or
 * direction until it settles a step into ServiceContext.CurrentGain and CurrentOffset. All
 * coordination goes through shared ServiceContext state: running flags, counters,
 * AutoRangesRunning keys and the current gain, offset and telegram values.
 */
#nullable enable
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.GZip;
using ElbeLix.EvalKit.Business.Exceptions;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.PlatformAdapters.Interfaces;
using ElbeLix.EvalKit.Common.Output.Interfaces;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Exceptions;
using Microsoft.VisualStudio.Threading;
using ControlFrameType = LanriRen.Serial.Enumerations.ControlFrameType;
using ParameterFrameType = LanriRen.Serial.Enumerations.ParameterFrameType;
using PayloadFrameType = LanriRen.Serial.Enumerations.PayloadFrameType;

namespace ElbeLix.EvalKit.Business.Services.Device;

public partial class OscilloscopeService : ServiceBase, IOscilloscopeService
{
    /// <summary>
    /// Sets ServiceContext.OscilloscopeActive and raises the activation-changed event, but only
    /// when the resolved requirements are OscilloscopeRequirements with at least one channel;
    /// otherwise nothing is changed and no event is raised. productId is used only to decide
    /// whether the register Get frame is sent.
    /// </summary>
    public async Task ActivateOscilloscope(string? productId = default)
    {
        if (Resolver.Resolve<IProductRequirements>() is OscilloscopeRequirements { Channels: > 0 } requirements)
        {
            // The decision is left to the requirements and depends on which parameter groups are
            // active at the moment of the call.
            ServiceContext.OscilloscopeActive =
                requirements.ShouldEnableOscilloscope(ServiceContext.ActiveParameterGroups);

            if (ServiceContext.OscilloscopeActive)
            {
                // Each enabled measurement goes into its own Signal group: signal into Signal1,
                // emitter drive level into Signal2, emitter current into Signal3 and coil sense
                // into Signal4. Every write uses null-conditional lookups, so a missing or
                // inactive group, or a missing parameter, skips that write without an error.
                if (requirements.MeasureSignalEnabled.Enable)
                {
                    // Each write repeats the search for the first active group of the type; if
                    // several active groups share a type, only the first is written.
                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal1 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress1)?.SetParameterValue(
                            (long)requirements.MeasureSignalEnabled.ResponseStartAddress);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal1 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength1)?.SetParameterValue(
                            (long)requirements.MeasureSignalEnabled.Length);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal1 && x.IsActive)?.Parameters
                        .FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate1)
                        ?.SetParameterValue((long)requirements.MeasureSignalEnabled.PollRate);
                }

                // Sent after the Signal1 values and before the other groups are written. It is
                // awaited, so if the send throws, the remaining groups are not written and the
                // event is not raised.
                if (productId is not null) await Resolver.Resolve<IDataExchangeService>().SendFrame(PayloadFrameType.Commands, ParameterFrameType.DifferentialSignal, ControlFrameType.Get, new List<ushort>() { 0x130, 0x131, 0x050F, 0x012C });
                
                // Besides start address, length and poll rate, the emitter groups also get their U
                // (Signal2) or I (Signal3) parameter set to 1.
                if (requirements.MeasureEmitterDriveLevelEnabled.Enable)
                {
                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal2 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.EmitterParameterIds.U)?.SetParameterValue(1);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal2 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress2)
                        ?.SetParameterValue((long)requirements.MeasureEmitterDriveLevelEnabled
                            .ResponseStartAddress);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal2 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength2)?.SetParameterValue(
                            (long)requirements.MeasureEmitterDriveLevelEnabled.Length);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal2 && x.IsActive)?.Parameters
                        .FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate2)
                        ?.SetParameterValue((long)requirements.MeasureEmitterDriveLevelEnabled.PollRate);
                }
                
                if (requirements.MeasureEmitterCurrentEnabled.Enable)
                {
                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal3 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.EmitterParameterIds.I)?.SetParameterValue(1);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal3 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress3)
                        ?.SetParameterValue((long)requirements.MeasureEmitterCurrentEnabled
                            .ResponseStartAddress);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal3 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength3)?.SetParameterValue(
                            (long)requirements.MeasureEmitterCurrentEnabled.Length);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal3 && x.IsActive)?.Parameters
                        .FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate3)
                        ?.SetParameterValue((long)requirements.MeasureEmitterCurrentEnabled.PollRate);
                }
                
                // Coil sense sets no enable parameter of its own; only the capture window and the
                // poll rate are written.
                if (requirements.MeasureCoilSenseEnabled.Enable)
                {

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal4 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeStartAddress4)
                        ?.SetParameterValue((long)requirements.MeasureCoilSenseEnabled
                            .ResponseStartAddress);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal4 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.AutoModeLength4)?.SetParameterValue(
                            (long)requirements.MeasureCoilSenseEnabled.Length);

                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal4 && x.IsActive)?.Parameters
                        .FirstOrDefault(x => x.Id == ParameterNameLists.CoreParameterIds.PollRate4)
                        ?.SetParameterValue((long)requirements.MeasureCoilSenseEnabled.PollRate);
                }

                // PWM mode is written into the Signal4 Mode parameter only when constant-high mode
                // is not enabled; with both enabled, Mode keeps its current value.
                if (requirements.ModePwmEnabled.Enable && !requirements.ModeConstantHighEnabled.Enable)
                {
                    ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                            x.ParameterGroupType == ParameterGroupType.Signal4 && x.IsActive)?.Parameters
                        .FirstOrDefault(x =>
                            x.Id == ParameterNameLists.CoreParameterIds.Mode)?.SetParameterValue((long)requirements.ModePwmEnabled.ModeValue);
                }
            }

            // Raised with the resulting value whether activation turned out true or false.
            ServiceContext.OnOscilloscopeActivationChanged(ServiceContext.OscilloscopeActive);
        }
    }

    /// <summary>
    /// Returns before any ranging happens. The per-channel work is started with
    /// Task.Factory.StartNew and is not awaited, so completion shows only in ServiceContext state
    /// such as FinishedAutoRangeCount and the running flags.
    /// </summary>
    public async Task AutoRanges(string? chopperFrequencyParameterId = default)
    {
        if (Resolver.Resolve<IProductRequirements>() is OscilloscopeRequirements requirements)
        {
            // The channel list is semicolon-separated; for example "CH1;CH2" gives the names CH1
            // and CH2.
            var yRangeDataChanels = requirements.YRangeDataChannels.Split(";");
            var yRangeParameters = requirements.YRangeParameters.Split(";");
            List<ParameterGroup> channels = default;

            // Data channel groups whose SpecificName is in the list are chosen. If none match,
            // every data channel group is chosen. If there are none at all, channels stays null
            // and nothing runs. IsActive is not checked here. Example: list CH1;CH2 with groups
            // CH1 and CH3 ranges only CH1; with groups CH3 and CH4 it ranges both.
            if (ServiceContext.ActiveParameterGroups.Any(x =>
                    x.ParameterGroupType == ParameterGroupType.DataChannel &&
                    yRangeDataChanels.Contains(x.SpecificName)))
                channels = ServiceContext.ActiveParameterGroups.Where(x =>
                    x.ParameterGroupType == ParameterGroupType.DataChannel &&
                    yRangeDataChanels.Contains(x.SpecificName)).ToList();
            else if (ServiceContext.ActiveParameterGroups.Any(x =>
                         x.ParameterGroupType == ParameterGroupType.DataChannel))
                channels = ServiceContext.ActiveParameterGroups.Where(x =>
                    x.ParameterGroupType == ParameterGroupType.DataChannel).ToList();

            if (channels is not null)
            {
                NumericParameter? chopperFrequencyParameter = default;

                // The parameter stays null in three cases: no id is given, the id is not found
                // among active CoreConfiguration groups, or the match is not numeric. In each case
                // the check below skips every channel.
                if (chopperFrequencyParameterId is not null)
                    chopperFrequencyParameter =
                        ServiceContext.ActiveParameterGroups
                            .Where(x => x.ParameterGroupType == ParameterGroupType.CoreConfiguration &&
                                        x.IsActive)
                            .SelectMany(x => x.Parameters)
                            .FirstOrDefault(x => x.Id == chopperFrequencyParameterId) as NumericParameter;

                // Channels are handled one after another on this task, 10 ms apart. Each channel's
                // search runs on its own thread-pool task, so several channels can be ranging at
                // once.
                Task.Factory.StartNew(() =>
                {
                    foreach (var channel in channels)
                    {
                        Thread.Sleep(10);

                        // A fresh key is registered in AutoRangesRunning, retrying every
                        // millisecond until TryAdd succeeds. The key is added even when the
                        // channel is skipped below. NextAutoRangeStep removes all keys at once
                        // when a run settles or communication fails.
                        var autoRangeId = Guid.NewGuid().ToString();

                        while (!ServiceContext.AutoRangesRunning.TryAdd(autoRangeId, true))
                            Thread.Sleep(1);

                        // Gain and offset are the first parameters whose Id ends with "gain" or
                        // "offset", ignoring case (e.g. "Ch1Gain"). If that first match is not
                        // numeric, the result is null and the channel is skipped.
                        var gainParameter =
                            channel.Parameters.FirstOrDefault(x => x.Id?.ToLower()?.EndsWith("gain") ?? false) as
                                NumericParameter;
                        var offsetParameter =
                            channel.Parameters.FirstOrDefault(x => x.Id?.ToLower()?.EndsWith("offset") ?? false) as
                                NumericParameter;

                        if (gainParameter is not null && offsetParameter is not null && chopperFrequencyParameter is not null)
                        {
                            // The search starts from maximum gain and maximum offset. The 30 ms
                            // pauses separate the two writes from each other and from the start of
                            // the search.
                            gainParameter.Value = gainParameter.Max;
                            
                            Thread.Sleep(30);

                            offsetParameter.Value = offsetParameter.Max;
                            
                            Thread.Sleep(30);

                            // The search starts at range step 10 in the Increase direction. The
                            // task is dropped with Forget, so failures are handled by
                            // NextAutoRangeStep's own catch blocks.
                            Task.Run(() => NextAutoRangeStep(10, channel.Id, gainParameter, offsetParameter, chopperFrequencyParameter, AutoRangeChange.Increase, autoRangeId)).Forget();
                        }
                        
                    }
                });
            }
        }
    }

    /// <summary>
    /// Moves a parameter toward a target through ServiceContext's decrease or increase auto-range
    /// handlers, passing the group id and the group's actual telegram value. The comparison uses
    /// the nullable Value, so an equal or null Value calls neither handler. Example: Value 5 with
    /// to 3 calls OnDecreaseAutoRange; Value 2 with to 3 calls OnIncreaseAutoRange.
    /// </summary>
    public async Task ChangeParameterValue(string productId, ParameterGroup parameterGroup,
        NumericParameter? parameter, double to)
    {
        if (parameter is not null)
        {
            if (parameter.Value > to)
                await ServiceContext.OnDecreaseAutoRange(parameterGroup.Id,
                    parameterGroup.TelegramActualValue.Value, parameter, to);
            else if (parameter.Value < to)
                await ServiceContext.OnIncreaseAutoRange(parameterGroup.Id,
                    parameterGroup.TelegramActualValue.Value, parameter, to);
        }
        else
        {
            // Without a parameter, every numeric parameter in the group is moved toward the same
            // target, one awaited handler call at a time; parameters that are not numeric are
            // skipped.
            foreach (var parameterGroupParameter in parameterGroup.Parameters)
                if (parameterGroupParameter is NumericParameter numericParameter && numericParameter.Value > to)
                    await ServiceContext.OnDecreaseAutoRange(parameterGroup.Id,
                        parameterGroup.TelegramActualValue.Value, numericParameter, to);
                else if (parameterGroupParameter is NumericParameter numericParameterZero && numericParameterZero.Value < to)
                    await ServiceContext.OnIncreaseAutoRange(parameterGroup.Id,
                        parameterGroup.TelegramActualValue.Value, numericParameterZero, to);
        }

        // Runs only when the resolved register value processor is the oscilloscope implementation.
        if (Resolver.Resolve<IRegisterValueProcessor>() is OscilloscopeRegisterValueProcessor gainRegisterValueProcessor)
            gainRegisterValueProcessor.GenerateCoreConfigurationTelegram(
                out List<byte[]> parameterByteList,
                out byte[] activationcommandParameterByte, out byte[] commandActualValue);
    }

    /// <summary>
    /// Works on the most recent transceived frame only and does nothing when no frame has been
    /// exchanged. NextAutoRangeStep calls it after every capture fetch.
    /// </summary>
    public async Task SendOscilloscopeData()
    {
        if (ServiceContext.TransceivedFrames.Any())
        {
            var oscilloscopeFrame = ServiceContext.TransceivedFrames.Last();

            // The same payload is decoded both as a register value and as a response; the frame's
            // own parameter and control frame types select the response shape.
            var registerValue =
                await ServiceContext.ExchangeData.ForRegisterValue(oscilloscopeFrame.PayloadDataBytes);
            var responseValue = await ServiceContext.ExchangeData.ForResponseValue(
                oscilloscopeFrame.PayloadDataBytes,
                oscilloscopeFrame.PayloadData.ParameterFrameType, oscilloscopeFrame.PayloadData.ControlFrameType);

            if (responseValue is not null || registerValue is not null)
            {
                // The sample count is taken from the register value response when it is one and is
                // non-zero. Otherwise it comes from the oscilloscope response, and failing both it
                // is 0.
                var length = (int)((registerValue as OscilloscopeRegisterValueResponse)?.Length ?? 0);

                if (length == 0) length = (int)((responseValue as OscilloscopeResponse)?.Length ?? 0);

                var outputs = oscilloscopeFrame.PayloadData.ReferencedTelegram.GetRespectiveOutputs("ADU_OSCILLOSCOPE");

                // The X0 axis limit is overwritten only for very short or very long captures. A
                // length of 40 sets UpperLimit to 40 and 64000 sets it to 64000, while 500 leaves
                // the existing limit; a length of 0 also passes and sets the limit to 0.
                foreach (var output in outputs)
                    if (output is ITelegramOutput telegramOutput)
                        telegramOutput.Positions.Where(x =>
                                x is OscilloscopeXAxisPosition axisPosition && axisPosition.Name.Contains("X0") &&
                                (length < 80 || length >= 64000))
                            .ToList()
                            .ForEach(x => ((OscilloscopeXAxisPosition)x).UpperLimit = (uint)length);
            }

            // Looks at active Storage groups whose SpecificName ends with 1 to 4 and forces each
            // one's PollRate1 parameter to 100. General information outputs are refreshed only
            // when a value actually changed. The suffix test is a plain EndsWith, so a name ending
            // in 11 also matches "1", and the first match wins.
            for (var i = 0; i < 4; i++)
                if (ServiceContext.ActiveParameterGroups.FirstOrDefault(x =>
                        x.ParameterGroupType == ParameterGroupType.Storage &&
                        x.SpecificName.EndsWith((i + 1).ToString()) && x.IsActive)?.Parameters.FirstOrDefault(x =>
                        x.Id == ParameterNameLists.CoreParameterIds.PollRate1) is NumericParameter pollRate && pollRate.Value != 100)
                {
                    pollRate.SetParameterValue(100);
                    Resolver.Resolve<IRegisterTelegramProcessor>()
                        .RefreshTelegramOutputGroupValues(ParameterGroupType.GeneralInformation);
                }
        }
    }

    /// <summary>
    /// Evaluates one range step for one channel and decides the next, continuing by calling itself
    /// with a new step or direction. Each call counts itself in TestedRangeStepCount unless
    /// useLastRangeStep is set, and no call in this method sets it. A chain ends in one of three
    /// ways: lastRangeStepInternal settles a step, Neutral finds the signal in range, or a failure
    /// is handled below. Recursive calls are not awaited, so each level catches its own exceptions.
    /// </summary>
    public async Task NextAutoRangeStep(int rangeStep, string channelParameterGroupId,
        NumericParameter gainParameter, NumericParameter offsetParameter, NumericParameter chopperFrequencyParameter,
        AutoRangeChange autoRangeChange, string autoRangeId, bool useLastRangeStep = false)
    {
        try
        {
            // Holds the last fetched capture. It is null until SendOscilloscopeRequest first runs
            // in this call, so the first analysis in each call passes null content to
            // ExchangeData.
            var oscilloscopeResponse = default(OscilloscopeResponse);

            // Fetches a new capture over the element communication service, then runs
            // SendOscilloscopeData through the resolved service to update axis limits and storage
            // poll rates.
            async Task SendOscilloscopeRequest()
            {
                oscilloscopeResponse =
                    await Resolver.Resolve<IElementCommunicationService>().GetOscilloscopeData();

                await Resolver.Resolve<IOscilloscopeService>().SendOscilloscopeData();
            }

            // This state belongs to a single call. The two range flags are only ever set to true,
            // so once set they stay set until the call ends. The recorded offsets stay at
            // int.MaxValue until a capture reports both offsets above 400.
            var lowerRange = false;
            var upperRange = false;
            var crossing = false;
            var frequencyCount = 0;
            var lastValleyOffset = int.MaxValue;
            var lastPeakOffset = int.MaxValue;
            // mode is changed only on the Neutral path, and lastRangeStepInternal writes it into
            // CurrentGain and CurrentOffset. It is not passed to the next call, which starts again
            // at 0.
            var mode = 0;
            var visualValue = 0;

            // Takes up to autoRangeMeasurementCount measurements of the current capture, stopping
            // at once if this step equals CurrentGain.LastRangeStep. Each pass updates visualValue
            // and the range flags from the visual analysis, and crossing from the frequency
            // analysis.
            async Task SendAutoRangeRequest(int autoRangeMeasurementCount = 1)
            {
                for (var i = 0; i < autoRangeMeasurementCount; i++)
                {
                    if (rangeStep == ServiceContext.CurrentGain.LastRangeStep)
                        break;
                  
                    if (gainParameter.Value is not null && offsetParameter.Value is not null)
                    {
                        // Analyses the capture with the current gain and offset and each
                        // parameter's first exponential dictionary. visualValue becomes the
                        // highest value of the first visual response, or 0 if there is none.
                        var visualAccess = await ServiceContext.ExchangeData.ForVisualValue(
                            oscilloscopeResponse?.ContentData.ToArray(), (double)gainParameter.Value,
                            (double)offsetParameter.Value, gainParameter.ExponentalRequired,
                            gainParameter.ExponentalValueDictionaries.FirstOrDefault(),
                            offsetParameter.ExponentalRequired,
                            offsetParameter.ExponentalValueDictionaries.FirstOrDefault()) as IEnumerable<object?>;

                        visualValue =
                            (int)(visualAccess?.OfType<OscilloscopeVisualValueResponse>().FirstOrDefault()
                                ?.HighestValue ?? 0);

                        // The Y values of the first visual response are sent to this channel's
                        // outputs on every measurement.
                        ServiceContext.SendOutputs(channelParameterGroupId,
                            visualAccess!.OfType<IOscilloscopeVisualValueResponse>().FirstOrDefault()?.YValues);
                    }

                    // With YRangeExceedOffset at, say, 100, a visualValue of 150 marks upper range
                    // and -150 marks lower range, while 50 marks neither.
                    if (visualValue > ServiceContext.YRangeExceedOffset)
                        upperRange = true;

                    if (visualValue < -ServiceContext.YRangeExceedOffset)
                        lowerRange = true;

                    // Above step 10, a signal that crosses neither bound but stays below
                    // PeakMaxValue also counts as upper range. With the numbers above and
                    // PeakMaxValue 120, a visualValue of 50 at step 12 sets upperRange.
                    if (rangeStep > 10)
                        if (!lowerRange && !upperRange && visualValue < ServiceContext.PeakMaxValue)
                            upperRange = true;

                    // Without both values the frequency analysis is skipped and crossing keeps its
                    // previous value.
                    if (gainParameter.Value is null || offsetParameter.Value is null) continue;
                    
                    Thread.Sleep(10);

                    var frequencyAccess = await ServiceContext.ExchangeData.ForFrequency(
                        oscilloscopeResponse?.ContentData.ToArray(), (double)gainParameter.Value,
                        (double)offsetParameter.Value, gainParameter.ExponentalRequired,
                        gainParameter.ExponentalValueDictionaries.FirstOrDefault(),
                        offsetParameter.ExponentalRequired,
                        offsetParameter.ExponentalValueDictionaries.FirstOrDefault());

                    // Peak and valley offsets both above 200 count as a crossing. When both exceed
                    // 400 they are recorded and measuring goes on; when at least one lies in 201
                    // to 400, the loop stops without recording. Example: 450 and 500 are recorded,
                    // 300 and 500 stop at once, and 150 and 500 clear crossing. crossing is
                    // rewritten on every pass, so the last pass decides it.
                    if (frequencyAccess is OscilloscopeFrequenceResponse
                        {
                            ValleyOffset: > 200, PeakOffset: > 200
                        } frequencyResponse)
                    {
                        if (frequencyResponse.ValleyOffset > 400 && frequencyResponse.PeakOffset > 400)
                        {
                            lastValleyOffset = (int)frequencyResponse.ValleyOffset;
                            lastPeakOffset = (int)frequencyResponse.PeakOffset;

                            crossing = true;

                            continue;
                        }

                        crossing = true;

                        break;
                    }

                    crossing = false;
                }
            }

            if (!useLastRangeStep)
                ServiceContext.TestedRangeStepCount++;

            var noLowerRanges = 0;
            var noUpperRanges = 0;
            
            switch (autoRangeChange)
            {
                // Neutral measures and fetches until a crossing is seen. It then goes on in the
                // Increase direction if upper range was seen, else Decrease if lower range was
                // seen, else it finishes. Upper range is checked first, so it wins when both flags
                // are set.
                case AutoRangeChange.Neutral:
                {
                    while (!crossing)
                    {
                        await SendAutoRangeRequest();
                        
                        Thread.Sleep(20);

                        await SendOscilloscopeRequest();
                    }

                    if (upperRange)
                    {
                        // Mode 1 goes with the Increase running flag and mode 2 with the Decrease
                        // running flag.
                        mode = 1;

                        ServiceContext.IncreaseAutoRangeRunning = true;
                        ServiceContext.DecreasesAutoRangeRunning = false;

                        if (noLowerRanges > 1)
                            rangeStep += noLowerRanges;

                        NextAutoRangeStep(rangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                            chopperFrequencyParameter, AutoRangeChange.Increase, autoRangeId);
                        
                        break;
                    }

                    if (lowerRange)
                    {
                        mode = 2;

                        ServiceContext.DecreasesAutoRangeRunning = true;
                        ServiceContext.IncreaseAutoRangeRunning = false;

                        if (noUpperRanges > 1)
                            rangeStep -= noUpperRanges;

                        NextAutoRangeStep(rangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                            chopperFrequencyParameter, AutoRangeChange.Decrease, autoRangeId);
                        
                        break;
                    }

                    // No bound was crossed, so the channel counts as finished at this step. This
                    // path takes one more measurement, which sends outputs. It writes neither
                    // CurrentGain nor CurrentOffset and leaves AutoRangesRunning as it is.
                    mode = 0;

                    ServiceContext.IncreaseAutoRangeRunning = false;
                    ServiceContext.DecreasesAutoRangeRunning = false;
                    ServiceContext.FinishedAutoRangeCount = ServiceContext.FinishedAutoRangeCount + 1;

                    await SendAutoRangeRequest();

                    break;
                }

                // Decrease measures and fetches until upper range or a crossing is seen.
                case AutoRangeChange.Decrease:
                {
                    while (!upperRange && !crossing)
                    {
                        await SendAutoRangeRequest();
                        
                        Thread.Sleep(20);

                        await SendOscilloscopeRequest();
                    }

                    // Settles when a recorded valley or peak offset lies within
                    // YRangeExceedOffset; otherwise the same step is tried again in the Decrease
                    // direction. Unrecorded offsets stay at int.MaxValue and never pass this test.
                    // Example: with a threshold of 500, a recorded valley offset of 450 settles at
                    // this step.
                    if ((lowerRange || crossing) && rangeStep > 1)
                    {
                        noLowerRanges = 0;

                        if (lastValleyOffset <= ServiceContext.YRangeExceedOffset || lastPeakOffset <= ServiceContext.YRangeExceedOffset)
                            lastRangeStepInternal(rangeStep);
                        else
                        {
                            if (noUpperRanges >= 1)
                                rangeStep = Math.Max(1, rangeStep - 1);

                            NextAutoRangeStep(rangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                                chopperFrequencyParameter, AutoRangeChange.Decrease, autoRangeId);
                        }
                    }
                    else if (upperRange)
                    {
                        // Settles if the absolute peak lies strictly between YRangeExceedOffset
                        // and PeakMinValue. Otherwise it moves one step up, capped at MaxSteps,
                        // and re-checks in Neutral: with MaxSteps 20, step 5 goes to 6, step 20
                        // stays at 20, and step 0 passes on unchanged. If neither branch applies,
                        // e.g. a crossing at step 1 without upper range, the call ends without
                        // settling.
                        noUpperRanges = 0;
                            
                        var lastRangeStep = rangeStep;
                        
                        if (Math.Abs(visualValue) > ServiceContext.YRangeExceedOffset &&
                            Math.Abs(visualValue) < ServiceContext.PeakMinValue)
                        {
                            lastRangeStepInternal(rangeStep);
                        }
                        else
                        {
                            if (rangeStep > 0)
                                lastRangeStep = Math.Min(ServiceContext.MaxSteps, rangeStep + 1);

                            NextAutoRangeStep(lastRangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                                chopperFrequencyParameter, AutoRangeChange.Neutral, autoRangeId);
                        }
                    }

                    break;

                    // Settles the channel at the given step by copying gain, offset and their
                    // exponential flags into the shared CurrentGain and CurrentOffset, each under
                    // its own lock. The two locks are taken separately and RangeStep is read back
                    // outside them. So the copy repeats until both stored steps are at least
                    // lastRangeStep, for example when another run has written a lower step in the
                    // meantime.
                    void lastRangeStepInternal(int lastRangeStep)
                    {
                        do
                        {
                            lock (ServiceContext.CurrentGain.Locker)
                            {
                                ServiceContext.CurrentGain.RangeStep = lastRangeStep;
                                ServiceContext.CurrentGain.Exponential = gainParameter.ExponentalRequired;
                                ServiceContext.CurrentGain.AutoRangeMode = mode;
                                // A null Value makes this cast throw InvalidOperationException,
                                // which the general catch below reports.
                                ServiceContext.CurrentGain.Value = (double)gainParameter.Value!;
                            }

                            lock (ServiceContext.CurrentOffset.Locker)
                            {
                                ServiceContext.CurrentOffset.RangeStep = lastRangeStep;
                                ServiceContext.CurrentOffset.Exponential = offsetParameter.ExponentalRequired;
                                ServiceContext.CurrentOffset.AutoRangeMode = mode;
                                ServiceContext.CurrentOffset.Value = (double)offsetParameter.Value!;
                            }
                        } while (Math.Min(ServiceContext.CurrentGain.RangeStep, ServiceContext.CurrentOffset.RangeStep) <
                                 lastRangeStep);

                        ServiceContext.CurrentTelegram.Exponential = chopperFrequencyParameter.ExponentalRequired;
                        ServiceContext.CurrentTelegram.Value = (double)chopperFrequencyParameter.Value!;
                        
                        Resolver.Resolve<IRegisterTelegramProcessor>()
                            .RefreshTelegramOutputGroupValues(ParameterGroupType
                                .CoreConfiguration);

                        // Clears both running flags, counts one finished auto-range and removes
                        // every AutoRangesRunning key, including keys registered for other
                        // channels, not just autoRangeId.
                        ServiceContext.IncreaseAutoRangeRunning = false;
                        ServiceContext.DecreasesAutoRangeRunning = false;

                        ServiceContext.FinishedAutoRangeCount = ServiceContext.FinishedAutoRangeCount + 1;

                        foreach (var autoRangeRunningKey in ServiceContext.AutoRangesRunning.Keys.ToList())
                            ServiceContext.AutoRangesRunning.TryRemove(autoRangeRunningKey, out _);

                        Thread.Sleep(10);
                    }

                    break;
                }

                // Increase first takes two measurements of the capture it holds, and at this point
                // in the call it holds none. It then measures and fetches until lower range is
                // seen. Below step 2, the loop only fetches and does not measure.
                case AutoRangeChange.Increase:
                {
                    await SendAutoRangeRequest(2);

                    while (!lowerRange)
                    {
                        if (rangeStep >= 2)
                        {
                            await SendAutoRangeRequest();
                            
                            Thread.Sleep(20);
                        }


                        // At the top step the search cannot go further. An unflagged signal is
                        // marked upper range, and the channel settles here and leaves the method
                        // directly.
                        if (rangeStep >= ServiceContext.MaxSteps)
                        {
                            if (!lowerRange && !upperRange)
                                upperRange = true;

                            lastRangeStepInternal(rangeStep);

                            return;
                        }


                        await SendOscilloscopeRequest();

                        Thread.Sleep(20);
                    }

                    // Settles if either recorded offset reaches YRangeExceedOffset. Unrecorded
                    // offsets stay at int.MaxValue, so this holds unless a capture recorded both
                    // offsets and both lie below the threshold. Otherwise the same step is tried
                    // in the Decrease direction.
                    if ((upperRange || crossing) && rangeStep < ServiceContext.MaxSteps)
                    {
                        noUpperRanges = 0;

                        if (lastValleyOffset >= ServiceContext.YRangeExceedOffset || lastPeakOffset >= ServiceContext.YRangeExceedOffset)
                            lastRangeStepInternal(rangeStep);
                        else
                        {
                            if (noLowerRanges >= 1)
                                rangeStep = Math.Min(ServiceContext.MaxSteps, rangeStep + 1);

                            NextAutoRangeStep(rangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                                chopperFrequencyParameter, AutoRangeChange.Decrease, autoRangeId);
                        }
                    }
                    else
                    {
                        // Settles when the signed peak lies strictly between YRangeExceedOffset
                        // and PeakMaxValue; the Decrease case instead compares the absolute peak
                        // with PeakMinValue. Failing that, the search moves one step up, capped at
                        // MaxSteps, and re-checks in Neutral.
                        noLowerRanges = 0;

                        var lastRangeStep = rangeStep;

                        if (visualValue > ServiceContext.YRangeExceedOffset &&
                            visualValue < ServiceContext.PeakMaxValue)
                        {
                            lastRangeStepInternal(rangeStep);
                        }
                        else
                        {
                            if (rangeStep > 0)
                                lastRangeStep = Math.Min(ServiceContext.MaxSteps, rangeStep + 1);

                            NextAutoRangeStep(lastRangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                                chopperFrequencyParameter, AutoRangeChange.Neutral, autoRangeId);
                        }
                    }

                    break;

                    // Same steps as the local function in the Decrease case. Each is scoped to its
                    // own case block, so a change to one must be repeated in the other.
                    void lastRangeStepInternal(int lastRangeStep)
                    {
                        do
                        {
                            lock (ServiceContext.CurrentGain.Locker)
                            {
                                ServiceContext.CurrentGain.RangeStep = lastRangeStep;
                                ServiceContext.CurrentGain.Exponential = gainParameter.ExponentalRequired;
                                ServiceContext.CurrentGain.AutoRangeMode = mode;
                                ServiceContext.CurrentGain.Value = (double)gainParameter.Value!;
                            }

                            lock (ServiceContext.CurrentOffset.Locker)
                            {
                                ServiceContext.CurrentOffset.RangeStep = lastRangeStep;
                                ServiceContext.CurrentOffset.Exponential = offsetParameter.ExponentalRequired;
                                ServiceContext.CurrentOffset.AutoRangeMode = mode;
                                ServiceContext.CurrentOffset.Value = (double)offsetParameter.Value!;
                            }
                        } while (Math.Min(ServiceContext.CurrentGain.RangeStep, ServiceContext.CurrentOffset.RangeStep) <
                                 lastRangeStep);

                        ServiceContext.CurrentTelegram.Exponential = chopperFrequencyParameter.ExponentalRequired;
                        ServiceContext.CurrentTelegram.Value = (double)chopperFrequencyParameter.Value!;
                        
                        Resolver.Resolve<IRegisterTelegramProcessor>()
                            .RefreshTelegramOutputGroupValues(ParameterGroupType
                                .CoreConfiguration);

                        ServiceContext.IncreaseAutoRangeRunning = false;
                        ServiceContext.DecreasesAutoRangeRunning = false;

                        ServiceContext.FinishedAutoRangeCount = ServiceContext.FinishedAutoRangeCount + 1;

                        foreach (var autoRangeRunningKey in ServiceContext.AutoRangesRunning.Keys.ToList())
                            ServiceContext.AutoRangesRunning.TryRemove(autoRangeRunningKey, out _);

                        Thread.Sleep(10);
                    }

                    break;
                }
            }
        }
        catch (TimeoutException)
        {
            // A timeout retries the same step and direction after 20 ms as a new call. That call
            // counts again in TestedRangeStepCount and starts with fresh flags and no capture.
            Thread.Sleep(20);

            NextAutoRangeStep(rangeStep, channelParameterGroupId, gainParameter, offsetParameter,
                chopperFrequencyParameter, autoRangeChange, autoRangeId);
        }
        catch (ProductCommunicationFailed)
        {
            // A communication failure ends the search without retry: all AutoRangesRunning keys
            // are removed and the failure is flagged in ServiceContext. The running flags and
            // counters are left as they are.
            foreach (var autoRangeRunningKey in ServiceContext.AutoRangesRunning.Keys.ToList())
                ServiceContext.AutoRangesRunning.TryRemove(autoRangeRunningKey, out _);

            ServiceContext.AutoRangeElementCommunicationFailed = true;
        }
        catch (Exception exception)
        {
            // Any other failure is only reported as the message, " --> " and the inner exception
            // through the output service. The search stops at this step, and neither
            // AutoRangesRunning keys nor running flags are cleared.
            Resolver.Resolve<IOutputService>().RaiseOutputMessage(nameof(OscilloscopeService), string.Concat(exception.Message, " --> ", exception.InnerException));
        }
    }
}
