/*
 * One timestamped sample row covering four channels, each with a value, raw value, RMS value and
 * PtP value, plus PtcValue, IHigh, UHigh and the I, U, P and R values. Extra per-sample values go
 * into OsciParameterValueModels as pairs of an Id and an untyped Value. That list starts empty
 * rather than null, so entries can be added directly. Error rows use ErrorMessage and IsError. The
 * receive code overwrites Timestamp when it appends a row to the shared sample or error list.
 */
namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class OsciDataModel
    {
        public DateTime Timestamp { get; set; }
        public double Channel1Value { get; set; }
        public double Channel2Value { get; set; }
        public double Channel3Value { get; set; }
        public double Channel4Value { get; set; }
        public double Channel1RawValue { get; set; }
        public double Channel2RawValue { get; set; }
        public double Channel3RawValue { get; set; }
        public double Channel4RawValue { get; set; }
        public double Channel1RMSValue { get; set; }
        public double Channel2RMSValue { get; set; }
        public double Channel3RMSValue { get; set; }
        public double Channel4RMSValue { get; set; }
        public double Channel1PtPValue { get; set; }
        public double Channel2PtPValue { get; set; }
        public double Channel3PtPValue { get; set; }
        public double Channel4PtPValue { get; set; }
        public double PtcValue { get; set; }
        public double IHigh { get; set; }
        public double UHigh { get; set; }
        public double IValue { get; set; }
        public double UValue { get; set; }
        public double PValue { get; set; }
        public double RValue { get; set; }
        public List<OsciParameterValueModel> OsciParameterValueModels { get; set; } = new List<OsciParameterValueModel>();
        public string? ErrorMessage { get; set; }
        public bool IsError { get; set; }
    }

    public class OsciParameterValueModel
    {
        public string Id { get; set; } = string.Empty;
        public object? Value { get; set; }
    }
}
