/*
 * Reads the detector and emitter catalog files, which AppStart.Load does at start, and looks up
 * one entry by id, possibly null.
 */
using ElbeLix.EvalKit.Serial.CatalogFileModels;

namespace ElbeLix.EvalKit.Business.Services.Device.Interfaces
{
    public interface ICatalogFileService
    {
        DetectorCatalog? GetDetectorTypeWithId(string id);
        EmitterCatalog? GetEmitterTypeWithId(string id);
        void ReadAllCatalogFiles();
        void ReadAllDetectorFiles();
        void ReadAllEmitterFiles();
    }
}
