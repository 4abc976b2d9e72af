/*
 * Holds an integer Index and its integer Prominence.
 */
namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class LocalMaximaModel
    {
        public int Index { get; set; }
        public int Prominence { get; set; }
    }
}
