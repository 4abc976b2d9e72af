/*
 * Event data carrying the old and new poll rate as doubles; the constructor sets them, but both
 * stay settable.
 */
namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class PollRateChangedEventArgs : EventArgs
    {
        public PollRateChangedEventArgs(double oldValue, double newValue)
        {
            this.OldValue = oldValue;
            this.NewValue = newValue;
        }

        public double OldValue { get; set; }

        public double NewValue { get; set; }
    }
}
