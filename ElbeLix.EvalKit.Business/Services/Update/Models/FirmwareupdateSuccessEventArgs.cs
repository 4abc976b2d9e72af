/*
 * Event data reporting a successful firmware update, holding a message.
 */
namespace ElbeLix.EvalKit.Business.Services.Update.Models
{
    public class FirmwareupdateSuccessEventArgs: EventArgs
    {

        public FirmwareupdateSuccessEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
