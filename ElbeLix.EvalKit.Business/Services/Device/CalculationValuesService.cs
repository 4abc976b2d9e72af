/*
 * Finds the calculation values for a detector type by reading XML files from the CalculationValues
 * folder beside the application. Each match is cached in a static list shared by all instances, so
 * later requests for that type skip the disk.
 */
using System.IO;
using System.Xml.Serialization;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Business.Services.Device.Models;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.CatalogFileModels;

namespace ElbeLix.EvalKit.Business.Services.Device;

public class CalculationValuesService : ServiceBase, ICalculationValuesService
{
    public CalculationValuesService(Args args) : base(args)
    {
    }

    /// <summary>
    /// Static, so entries last for the whole process and are seen by every instance; an entry is
    /// added only when a file matches a requested type.
    /// </summary>
    private static List<CalculationValues> _calculationValueModels = [];

    public CalculationValues
        LoadCalculationValues(DetectorType detectorType)
    {
        if (_calculationValueModels.Any(x => x.DetectorType == detectorType))
        {
            return _calculationValueModels.First(x => x.DetectorType == detectorType);
        }
        XmlSerializer serializer = new XmlSerializer(typeof(CalculationValues));
        var selectedDirectoryInfo =
            Path.Combine(AppContext.BaseDirectory, "CalculationValues");

        DirectoryInfo directory = new DirectoryInfo(selectedDirectoryInfo);

        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException($"CalculationValues Directory not found: {selectedDirectoryInfo}");
        }

        // Files are tried in the order GetFiles returns them. The first file whose DetectorType
        // matches is cached and returned, and a file that fails to deserialize is passed over.
        foreach (var file in directory.GetFiles())
        {
            using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
            {
                try
                {
                    var calculationValueModel = (CalculationValues)serializer.Deserialize(fs);
                    if (calculationValueModel != null && calculationValueModel.DetectorType == detectorType)
                    {
                        _calculationValueModels.Add(calculationValueModel);
                        return calculationValueModel;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        // Reached when no file matched, including when the folder is empty.
        throw new Exception($"Calculation Values for the Detector Type {detectorType} could not be found!");
    }
}
