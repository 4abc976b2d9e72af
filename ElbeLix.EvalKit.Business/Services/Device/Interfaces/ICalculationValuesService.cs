/*
 * Gives the calculation values for one detector technology: Pyro, Thermopile or UDP.
 */
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;

namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface ICalculationValuesService
    {
        CalculationValues LoadCalculationValues(DetectorType detectorType);
    }
}
