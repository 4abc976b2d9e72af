/*
 * Polls a connected device over its serial telegram service on two repeating timers: one reads
 * supplied-voltage parameters every second, the other reads error and status parameters every 250
 * ms. A connection-change event starts polling when the connected device is communicative and
 * stops it otherwise, and starting always stops first, so timers and parameter lists are rebuilt
 * from scratch. Timer list, parameter lists and failure counter are static and guarded by one lock
 * object. Each timer callback stops its own timer for a read pass and restarts it only if the
 * timer is still listed. Failed reads from both timers feed one counter that reports a lost
 * connection and halts reads.
 */
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Timer = System.Timers.Timer;
using LanriRen.Serial;
using LanriRen.Serial.Telegrams;
using System.Windows;
using static ElbeLix.EvalKit.Common.Utils.Enums.ParameterNameLists;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.Device
{
    public class DevicePollService : ServiceBase, IDevicePollService
    {
        /// <summary>
        /// Holds the timers that count as live; callbacks check membership here before restarting,
        /// so removal from this list is what ends a timer's cycle.
        /// </summary>
        private static List<Timer> _dataPollingTimers = new List<Timer>();
        private static List<IBaseParameter> _voltageParameters = new List<IBaseParameter>();
        private static List<IBaseParameter> _errorParameters = new List<IBaseParameter>();
        
        /// <summary>
        /// Shared by both timers: any successful read resets it to zero, and any failed read adds
        /// one.
        /// </summary>
        private static int consecutiveReadFails = 0;
        /// <summary>
        /// With 20, the 21st consecutive failure reports the connection lost, and the callbacks'
        /// "&lt;= 20" gate then skips every further read pass.
        /// </summary>
        private static int readFailsUntilConnectionLost = 20;

        private static bool simulateErrors = false;

        /// <summary>
        /// C# lock is reentrant on the same thread, so StartPollingData calling StopPollingData,
        /// which calls ClearVoltageParameters, does not deadlock.
        /// </summary>
        private static object _lockObj = new object();

        public DevicePollService(Args args) : base(args)
        {
            // Every connection change restarts or stops polling through OnConnectionChanged.
            ServiceContext.ConnectionChanged += OnConnectionChanged;
        }

        private void OnConnectionChanged(object? sender, EventArgs e)
        {
            if (ServiceContext.ConnectedDevice?.IsCommunicative ?? false)
            {
                StartPollingData();
            }
            else
            {
                StopPollingData();
            }
        }

        public void StopPollingData()
        {
            lock (_lockObj)
            {
                if (_dataPollingTimers.Count > 0)
                {
                    foreach (Timer dataPollingTimer in _dataPollingTimers)
                    {
                        dataPollingTimer.Stop();
                    }
                }
                // Clearing this list is what keeps callbacks still in flight from restarting their
                // old timers.
                _dataPollingTimers.Clear();
                _errorParameters.Clear();
                // Runs before the list is emptied; in the other order no voltage parameter would
                // have its value set to null.
                ClearVoltageParameters();
                _voltageParameters.Clear();

                // Resetting here is what re-enables reads after the connection-lost gate has
                // closed them.
                consecutiveReadFails = 0;
            }
        }

        private void ClearVoltageParameters()
        {
            lock (_lockObj)
            {
                foreach (var voltageParameter in _voltageParameters)
                {
                    voltageParameter.SetValue(null);
                }
            }
        }

        public void StartPollingData()
        {
            lock (_lockObj)
            {
                // Stopping first keeps a repeated connection event from leaving old timers running
                // beside new ones.
                StopPollingData();
                StartVoltageTimer();
                StartErrorTimer();
            }
        }
        
        private void StartVoltageTimer()
        {
            var voltagePollTimer = new Timer();
            voltagePollTimer.Interval = 1000;
            voltagePollTimer.Elapsed += RunVoltageTimer;

            // A non-communicative device still gets a started timer with an empty list, so its
            // callback only idles and reschedules.
            if (ServiceContext.ConnectedDevice?.IsCommunicative ?? false)
            {
                var parameter = ServiceContext.ConnectedDevice?.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.SuppliedVoltage);
                if (parameter != null)
                {
                    // The device-level parameter is taken without the CombinedAddress check that
                    // group parameters must pass.
                    _voltageParameters.Add(parameter);
                }

                // Emitter groups are scanned only if at least one is active, but then every
                // Emitter group, active or not, contributes its voltage parameter.
                if (ServiceContext.ConnectedDevice?.GetAllParameterGroups().Any(x => x.ParameterGroupType == ParameterGroupType.Emitter && x.IsActive) ?? false)
                {
                    foreach (var parameterGroup in ServiceContext.ConnectedDevice.GetAllParameterGroups().Where(x => x.ParameterGroupType == ParameterGroupType.Emitter))
                    {
                        var voltageTypeParameter = parameterGroup.Parameters.FirstOrDefault(x => x.Id == CommonParameterIds.SuppliedVoltage);

                        if (voltageTypeParameter != null && voltageTypeParameter.CombinedAddress != null)
                        {
                            _voltageParameters.Add(voltageTypeParameter);
                        }
                    }
                }
            }
            // StartPollingData holds the lock here, so a callback cannot check the timer list
            // before this timer is added.
            voltagePollTimer.Start();
            _dataPollingTimers.Add(voltagePollTimer);
        }

        private void StartErrorTimer()
        {
            var errorPollTimer = new Timer();
            errorPollTimer.Interval = 250;
            errorPollTimer.Elapsed += RunErrorTimer;

            if (ServiceContext.ConnectedDevice?.IsCommunicative ?? false)
            {
                // Only the first Error and first Status parameter at device level are taken; each
                // group then adds its own, so the list can hold several of each.
                if (ServiceContext.ConnectedDevice.Parameters.Any(x => x.Id == CommonParameterIds.Error))
                {
                    _errorParameters.Add(ServiceContext.ConnectedDevice.Parameters.First(x => x.Id == CommonParameterIds.Error));
                }
                if (ServiceContext.ConnectedDevice.Parameters.Any(x => x.Id == CommonParameterIds.Status))
                {
                    _errorParameters.Add(ServiceContext.ConnectedDevice.Parameters.First(x => x.Id == CommonParameterIds.Status));
                }

                var parameterGroups = ServiceContext.ConnectedDevice?.GetAllParameterGroups();
                if (parameterGroups != null)
                {
                    foreach (var parameterGroup in parameterGroups)
                    {
                        if (parameterGroup.Parameters.Any(x => x.Id == CommonParameterIds.Error))
                        {
                            _errorParameters.Add(parameterGroup.Parameters.First(x => x.Id == CommonParameterIds.Error));
                        }
                        if (parameterGroup.Parameters.Any(x => x.Id == CommonParameterIds.Status))
                        {
                            _errorParameters.Add(parameterGroup.Parameters.First(x => x.Id == CommonParameterIds.Status));
                        }
                    }
                }
            }
            errorPollTimer.Start();
            _dataPollingTimers.Add(errorPollTimer);
        }

        //This method is the trigger of the timer-based read of the device
        private async void RunErrorTimer(object? sender, ElapsedEventArgs e)
        {
            // Stopping the timer keeps a slow pass from overlapping the next tick; the timer is
            // restarted at the end of the method.
            if (sender != null && sender.GetType() == typeof(Timer))
            {
                ((Timer)sender).Stop();
            }

            // Once more than 20 consecutive failures are counted, reads are skipped but the timer
            // is still restarted below.
            if ((ServiceContext.ConnectedDevice?.IsCommunicative ?? false) && consecutiveReadFails <= readFailsUntilConnectionLost)
            {
                // Any exception ends the pass silently; the restart step below still runs.
                try
                {
                    IBaseParameter[] errorParameters;
                    // A snapshot taken under the lock lets StopPollingData clear the list while
                    // the awaits below are running.
                    lock (_lockObj) errorParameters = _errorParameters.ToArray();
                    foreach (var errorParameter in errorParameters)
                    {
                        // The callback raises the errors-changed event, and SetParameterValueAsync
                        // calls it only when a numeric value has changed.
                        await SetParameterValueAsync(errorParameter, ServiceContext.ConnectedDevice.Telegram, ()=> { ServiceContext.TriggerErrorsChanged(); });
                        // Blocking pause between error reads: with four parameters a pass spends
                        // at least 200 ms sleeping, on top of the 250 ms interval.
                        System.Threading.Thread.Sleep(50);
                    }
                }
                catch (Exception)
                {
                }
            }

            lock (_lockObj)
            {
                // Only a timer still polling: a stop or restart meanwhile has stopped and dropped it.
                if (sender != null && sender.GetType() == typeof(Timer) && _dataPollingTimers.Contains((Timer)sender))
                {
                    ((Timer)sender).Start();
                }
            }
        }

        /// <summary>
        /// Voltage counterpart of the error callback, with no pause between reads and no change
        /// callback.
        /// </summary>
        private async void RunVoltageTimer(object? sender, ElapsedEventArgs e)
        {
            if (sender != null && sender.GetType() == typeof(Timer))
            {
                ((Timer)sender).Stop();
            }

            if ((ServiceContext.ConnectedDevice?.IsCommunicative ?? false) && consecutiveReadFails <= readFailsUntilConnectionLost)
            {
                try
                {
                    IBaseParameter[] voltageParameters;
                    lock (_lockObj) voltageParameters = _voltageParameters.ToArray();
                    foreach (var voltageParameter in voltageParameters)
                    {
                        await SetParameterValueAsync(voltageParameter, ServiceContext.ConnectedDevice.Telegram);
                    }
                }
                catch (Exception)
                {
                }
            }

            lock (_lockObj)
            {
                if (sender != null && sender.GetType() == typeof(Timer) && _dataPollingTimers.Contains((Timer)sender))
                {
                    ((Timer)sender).Start();
                }
            }
        }

        /// <summary>
        /// Reads one parameter through its own read telegram, stores the reply and updates the
        /// shared failure counter.
        /// </summary>
        private async Task SetParameterValueAsync(IBaseParameter parameter, ISerialTelegramService telegram, Action? actionOnDifferentValue = null)
        {
            try
            {
                var telegramRead = parameter.GetReadDataTelegram();
                if (telegramRead != null)
                {
                    // Materialised to an array so the simulation step below can overwrite bytes.
                    var data = (await telegram.ExecuteAsync(telegramRead)).ToArray();
                    // A reply is accepted only if its byte count equals the parameter length; for
                    // example, one byte for a two-byte parameter counts as a failure and leaves
                    // the value unchanged.
                    if (data.Length == parameter.Length)
                    {
                        var oldValue = parameter.GetValue();

                        // Simulation touches only reads that pass a change callback, that is,
                        // error and status reads. Rnd.Next(100) returns 0 with a 1 in 100 chance.
                        // Then, for a two-byte value and reply, the first byte becomes the current
                        // first byte with its lowest bit flipped. Otherwise the first byte is
                        // copied from the current value, so only later bytes come from the device.
                        if (actionOnDifferentValue != null && simulateErrors )
                        {
                            var bytes = parameter.GetBytesFromValue();
                            Random rnd = new Random();
                            var number = rnd.Next(100);
                            if (bytes != null)
                            {
                                if (number == 0)
                                {
                                    //used for simulating error bits changing during polling
                                    if (bytes.Length == 2 && data.Length == 2)
                                    {
                                        data[0] = (byte)(bytes[0] ^ 1);
                                    }
                                }
                                else
                                {
                                    data[0] = bytes[0];
                                }
                            }
                        }

                        parameter.SetValueFromBytes(data);
                        // Change detection covers NumericParameter only, comparing old and new
                        // values as double?; other parameter types update without calling the
                        // callback.
                        if (parameter is NumericParameter)
                        {
                            if (actionOnDifferentValue != null && ((double?)oldValue) != ((double?)parameter.GetValue()))
                            {
                                actionOnDifferentValue();
                            }
                        }

                        consecutiveReadFails = 0;
                    }
                    else
                    {
                        consecutiveReadFails++;
                    }
                }
                else
                {
                    consecutiveReadFails++;
                }
            }
            catch (Exception)
            {
                consecutiveReadFails++;
            }

            // Equality fires the event once per run of failures: the 21st failure reports it, and
            // later failures in flight pass 21 without reporting again.
            if (consecutiveReadFails == readFailsUntilConnectionLost + 1)
            {
                ServiceContext.TriggerConnectionLost(this);
            }
        }
    }
}
