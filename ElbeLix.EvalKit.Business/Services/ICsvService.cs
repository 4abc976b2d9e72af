/*
 * Writes oscilloscope data, its error samples and the parameter headers to CSV, reporting the
 * outcome as a SuccessReturnModel.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Business.Services.ProjectSettings.Models;

namespace ElbeLix.EvalKit.Business.Services
{
    public interface ICsvService
    {
        SuccessReturnModel ExportCsv(List<OsciDataModel> osciData, List<OsciDataModel> osciErrors, List<OsciParameterHeaderModel> osciHeaders);
    }
}
