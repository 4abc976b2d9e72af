/*
 * Counts, connects, disconnects and reads the base information of the evaluation device over a
 * named port, and raises ConnectionChanged and ConnectionLost.
 */
using ElbeLix.EvalKit.Serial.Core;

namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface IDeviceConnectionService
    {
        event EventHandler ConnectionChanged;
        event EventHandler ConnectionLost;

        string ConnectedToPort { get; }
        bool IsDeviceConnected { get; }
        bool ConnectedDeviceIsCommunicative { get; }
        IEvalKitDevice ConnectedDevice { get; }

        Task<int> AvailableDeviceCountAsync();
        Task ConnectToDeviceAsync();
        /// <summary>
        /// fullConnect defaults to true, so callers that give only the port name get the full
        /// connect.
        /// </summary>
        Task ConnectToDeviceAsync(string portName, bool fullConnect = true);
        Task DisconnectDeviceAsync();
        Task ReadBaseInformationAsync();
        void AddChannelCalculations();
        void AddPAndRCalculations();
    }
}
