/*
 * Builds an ObjectDisposedException named by the type name, suffixed with a colon and the given
 * name when one is passed.
 */
namespace LanriRen.Serial;

internal static class ThrowHelper {
	public static Exception CreateDisposed(Type type, string? name = null) {
		name = name is null ? type.Name : $"{type.Name}:{name}";

		return new ObjectDisposedException(name);
	}
}
