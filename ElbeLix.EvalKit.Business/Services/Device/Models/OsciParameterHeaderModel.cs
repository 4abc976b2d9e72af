/*
 * Holds an Id and a Name, both defaulting to empty strings.
 */
namespace ElbeLix.EvalKit.Business.Services.Device.Models
{
    public class OsciParameterHeaderModel
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
    }
}
