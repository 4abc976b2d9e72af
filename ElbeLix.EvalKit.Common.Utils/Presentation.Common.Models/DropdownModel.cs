/*
 * Pairs a nullable id of type T with a nullable display name.
 */
namespace ElbeLix.EvalKit.Presentation.Common.Models
{
	public class DropdownModel<T>
	{
		public T? Id { get; set; }
		public string? Name { get; set; }
	}
}
