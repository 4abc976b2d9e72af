/*
 * Event data reporting a failed firmware update, holding a numeric exit code and a message.
 */
namespace ElbeLix.EvalKit.Business.Services.Update.Models
{
    public class FirmwareupdateErrorEventArgs: EventArgs
    {

        public FirmwareupdateErrorEventArgs(int exitCode, string message)
        {
            ExitCode = exitCode;
            Message = message;
        }
        public int ExitCode { get; set; }
        public string Message { get; set; }
    }
}
