/*
 * Checks that setting a parameter value writes it to the board at once, and that a read queued
 * right after it returns the new value, because a device's telegrams run in their order.
 */
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using EvalKitBoard;
using Microsoft.Extensions.DependencyInjection;
using static Serial.Tests.EvalKit;

namespace Serial.Tests
{
    public class ParameterTests
    {
        [Fact]
        public async Task A_changed_parameter_is_written_to_the_board_and_read_back()
        {
            using var board = new Board();
            board.Start(82);
            await using var services = Services();
            var device = await ConnectAsync(services, board.PortName);
            var power = (NumericParameter)device.Group(1).Parameters.Parameter("power");
            Task<byte[]> write = null;
            // As DeviceConnectionService.AfterParameterValueUpdate: a changed value is written at once.
            power.AfterValueUpdated += (sender, e) => write = device.WriteAsync(power, power.GetBytesFromValue());

            // Setting the value raises AfterValueUpdated, which starts the write and stores its
            // task in write.
            power.Value = 0.5;
            // Queued behind the write without awaiting it: the telegrams of a device run in their order.
            var read = device.Telegram.ExecuteAsync(power.GetReadDataTelegram());
            await write;
            power.SetValueFromBytes(await read);

            // Slot 1's registers start at 0x1000 in the board's memory, and the float sits at the
            // power offset there.
            Assert.Equal(0.5f, BitConverter.ToSingle(board.Memory, 0x1000 + Board.Power));
            Assert.Equal(0.5, power.Value);
            await services.GetRequiredService<IEvalKitDeviceManager>().CloseDeviceAsync(board.PortName);
        }
    }
}
