/*
 * Loads emitter and detector catalog XML files from folders beside the application into lists held
 * on ServiceContext, and looks entries up by a computed Id. ReadAllCatalogFiles or either single
 * read fills the lists, and the Get methods search them, returning null when no entry has the Id.
 * Each read empties its list first, so a reload replaces the entries rather than adding to them.
 */
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ElbeLix.EvalKit.Business.Services.Device.Interfaces;
using ElbeLix.EvalKit.Common.Utils;
using ElbeLix.EvalKit.Common.Utils.Enums;
using ElbeLix.EvalKit.Serial.CatalogFileModels;

namespace ElbeLix.EvalKit.Business.Services.Device;

public class CatalogFileService : ServiceBase, ICatalogFileService
{
    public CatalogFileService(Args args) : base(args)
    {
    }

    public DetectorCatalog? GetDetectorTypeWithId(string id)
    {
        return ServiceContext.DetectorCatalogData.FirstOrDefault(x => x.Id == id);
    }

    public EmitterCatalog? GetEmitterTypeWithId(string id)
    {
        return ServiceContext.EmitterCatalogData.FirstOrDefault(x => x.Id == id);
    }

    public void ReadAllCatalogFiles()
    {
        ReadAllDetectorFiles();
        ReadAllEmitterFiles();
    }

    public void ReadAllDetectorFiles()
    {
        ReadAllCatalogData("DetectorCatalogs", ServiceContext.DetectorCatalogData);
    }

    public void ReadAllEmitterFiles()
    {
        ReadAllCatalogData("EmitterCatalogs", ServiceContext.EmitterCatalogData);
    }

    protected void ReadAllCatalogData<T>(string directoryPath, List<T> catalogData) where T : BaseCatalog
    {
        catalogData.Clear();

        // Every file must have a root element named Catalog, whatever T is.
        XmlSerializer serializer = new XmlSerializer(typeof(T), new XmlRootAttribute("Catalog"));

        DirectoryInfo directory = new DirectoryInfo(Path.Combine(AppContext.BaseDirectory, directoryPath));

        if (!directory.Exists)
        {
            throw new DirectoryNotFoundException("Catalog Directory not found: " + directory.FullName + " " + directoryPath);
        }

        foreach (var file in directory.GetFiles())
        {
            using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read))
            {
                // A file that fails to deserialize throws out of the loop, leaving the list with
                // only the files read before it.
                var modals = (T)serializer.Deserialize(fs);
                if (modals != null)
                {
                    // The Id is not read from the file but hashed from article fields.
                    // Concatenation turns a null field into empty text, so Name "A" with no
                    // MarketingName hashes "A". Detector Ids also include Code.
                    if (typeof(T) == typeof(EmitterCatalog))
                    {
                        var emitter = modals as EmitterCatalog;
                        modals.Id = Encryption.CreateMD5Hash(emitter?.Article?.Name + emitter?.Article?.MarketingName);
                    }

                    if (typeof(T) == typeof(DetectorCatalog))
                    {
                        var detectorCatalog = modals as DetectorCatalog;
                        modals.Id = Encryption.CreateMD5Hash(detectorCatalog?.Article?.Name + detectorCatalog?.Article?.MarketingName +
                                                           detectorCatalog?.Article?.Code);
                    }

                    catalogData.Add(modals);
                }
            }
        }
    }
}
