using System.Globalization;
using System.Xml.Serialization;
using ElbeLix.EvalKit.Serial;
using ElbeLix.EvalKit.Serial.CatalogFileModels;
using ElbeLix.EvalKit.Serial.Core;
using ElbeLix.EvalKit.Serial.Data;
using ElbeLix.EvalKit.Serial.Data.Parameters;
using ElbeLix.EvalKit.Serial.Telegrams;
using LanriRen.WindowsDesktop.App.Localization;
using Microsoft.Extensions.DependencyInjection;

// The EvalKit message processor keeps its auto mode state in static fields: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Serial.Tests
{
    /// <summary>The device layer as the app registers it, and the steps of the business layer the tests take.</summary>
    static class EvalKit
    {
        /// <summary>
        /// English and German are offered, with English as the default.
        /// </summary>
        static readonly LocalizationManager Localization = new(new[] { CultureInfo.GetCultureInfo("en"), CultureInfo.GetCultureInfo("de") }, CultureInfo.GetCultureInfo("en"));

        /// <summary>
        /// A new provider per test. Disposing it tears down the manager and the ports it holds.
        /// </summary>
        public static ServiceProvider Services() =>
            new ServiceCollection().AddLogging().AddSingleton<ILocalizationService>(Localization).AddEvalKitDevices().BuildServiceProvider();

        /// <summary>Connects as DeviceConnectionService does: the device of the port, its interface boards, every parameter read.</summary>
        public static async Task<IEvalKitDevice> ConnectAsync(ServiceProvider services, string port)
        {
            var device = services.GetRequiredService<IEvalKitDeviceManager>().GetDevice(port);
            // Interface boards are loaded first, so their groups exist when the parameters are
            // gathered.
            await device.LoadInterfaceBoardsAsync();
            // Core parameters come first, then every group's. Reads are awaited one at a time.
            foreach (var parameter in device.Parameters.Concat(device.GetAllParameterGroups().SelectMany(x => x.Parameters)))
            {
                // Parameters without a read telegram are left as they are.
                if (parameter.GetReadDataTelegram() is { } telegram)
                    parameter.SetValueFromBytes(await device.Telegram.ExecuteAsync(telegram));
            }
            return device;
        }

        /// <summary>
        /// Single throws on a missing or duplicated id, so a renamed parameter fails the test.
        /// </summary>
        public static IBaseParameter Parameter(this IEnumerable<IBaseParameter> parameters, string id) => parameters.Single(x => x.Id == id);

        /// <summary>
        /// Throws unless exactly one group has this interface number.
        /// </summary>
        public static ParameterGroup Group(this IEvalKitDevice device, int slot) => device.ParameterGroups.Single(x => x.InterfaceNumber == slot);

        public static Task<byte[]> WriteAsync(this IEvalKitDevice device, IBaseParameter parameter, params byte[] data) =>
            device.Telegram.ExecuteAsync(new WriteDataTelegram(parameter.CombinedAddress, data, parameter.Length));

        /// <summary>The catalog files beside the program, read as CatalogFileService does (id: the file name).</summary>
        public static List<T> Catalogs<T>(string folder) where T : BaseCatalog
        {
            // The root element is "Catalog" whatever the type name is.
            var serializer = new XmlSerializer(typeof(T), new XmlRootAttribute("Catalog"));
            // Every file in the folder is read, whatever its extension.
            return Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, folder)).Select(file =>
            {
                using var stream = File.OpenRead(file);
                var catalog = (T)serializer.Deserialize(stream);
                // The id is the file name without its extension.
                catalog.Id = Path.GetFileNameWithoutExtension(file);
                return catalog;
            }).ToList();
        }
    }
}
