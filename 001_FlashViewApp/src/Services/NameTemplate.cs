using System.Globalization;
using System.Text;

namespace FlashView.App.Services;

/// <summary>
/// The import's name templates. Placeholders: {YYYY} {YY} {MM} {DD} (capture date), and in file
/// patterns only {hh} {mm} {ss} (capture time), {filename} (the original base name) and a counter
/// {#}, {##}, {###}… (the sequence number, zero-padded to as many digits as there are #). Other
/// text is kept as it stands.
/// </summary>
public static class NameTemplate
{
    /// <summary>A file's new base name; the original one when the pattern is empty or not valid.</summary>
    public static string ExpandFileOrOriginal(string pattern, DateTime date, string originalBase, int seq)
        => Expand(pattern, date, originalBase, seq) is { Length: > 0 } name ? name : originalBase;

    /// <summary>A folder name (date placeholders only); the template as written when it is not valid.</summary>
    public static string ExpandOrRaw(string template, DateTime date) => Expand(template, date, null, 0) ?? template;

    /// <summary>Null for an unclosed brace or a placeholder not allowed here.</summary>
    private static string? Expand(string? template, DateTime date, string? originalBase, int seq)
    {
        if (string.IsNullOrEmpty(template)) return template;
        bool file = originalBase is not null;
        var sb = new StringBuilder();
        for (int i = 0; i < template.Length; i++)
        {
            if (template[i] != '{') { sb.Append(template[i]); continue; }
            int end = template.IndexOf('}', i + 1);
            if (end < 0) return null;
            string token = template[(i + 1)..end];
            string? value = token switch
            {
                "YYYY" => date.ToString("yyyy", CultureInfo.InvariantCulture),
                "YY" => date.ToString("yy", CultureInfo.InvariantCulture),
                "MM" => date.ToString("MM", CultureInfo.InvariantCulture),
                "DD" => date.ToString("dd", CultureInfo.InvariantCulture),
                "hh" when file => date.ToString("HH", CultureInfo.InvariantCulture),
                "mm" when file => date.ToString("mm", CultureInfo.InvariantCulture),
                "ss" when file => date.ToString("ss", CultureInfo.InvariantCulture),
                "filename" when file => originalBase,
                _ when file && token.Length > 0 && token.All(c => c == '#') => seq.ToString(new string('0', token.Length), CultureInfo.InvariantCulture),
                _ => null,
            };
            if (value is null) return null;
            sb.Append(value);
            i = end;
        }
        return sb.ToString();
    }
}
