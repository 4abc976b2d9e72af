/*
 * Builds a dialog filter string from extension-to-name pairs in one stack buffer.
 */
namespace LanriRen.WindowsDesktop.App.Utils;

public static class FileFilter
{
    public static string Create(IReadOnlyCollection<KeyValuePair<string, string>> fileTypeNames)
    {
        if (fileTypeNames.Count == 0)
            return string.Empty;

        // Each pair writes name + " (" + ext + ")|" + ext, which is 2*ext + name + 4 chars, plus
        // one | between pairs. For example, ("*.txt","Text") and ("*.md","Markdown") give 18 + 20
        // + 1 = 39.
        var targetLength = fileTypeNames.Sum(
            x => (2 * x.Key.Length) + x.Value.Length + 4) + fileTypeNames.Count - 1;
        Span<char> filters = stackalloc char[targetLength];
        var chars = filters;

        foreach (var (ext, name) in fileTypeNames)
        {
            // The cursor still has its full length only before the first pair, so separators go
            // between pairs.
            if (chars.Length < targetLength)
                Append(ref chars, "|");
            
            Append(ref chars, name);
            Append(ref chars, " (");
            Append(ref chars, ext);
            Append(ref chars, ")|");
            Append(ref chars, ext);
        }
        
        return new string(filters);
    }

    internal static void Append(ref Span<char> chars, ReadOnlySpan<char> c)
    {
        c.CopyTo(chars);
        chars = chars[c.Length..];
    }
}
