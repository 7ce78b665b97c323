using System.Globalization;
using System.Text;
using FlashView.App.Localization;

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

    /// <summary>
    /// Why the import dialog refuses <paramref name="template"/>, as its Import_* text; null when it
    /// can be used. A file pattern must also keep the shots apart with {filename} or a counter.
    /// </summary>
    public static string? Problem(string template, bool file)
    {
        bool distinct = false;
        for (int i = 0; i < template.Length; i++)
        {
            if (template[i] != '{') continue;
            int end = template.IndexOf('}', i + 1);
            if (end < 0) return string.Format(L.S.Import_Template_Unclosed, template[i..]);
            string token = template[(i + 1)..end];
            string shown = "{" + token + "}";
            bool counter = token.Length > 0 && token.All(c => c == '#');
            if (token.Length == 0) return L.S.Import_Template_Empty;
            if (token is "filename" || counter)
            {
                if (!file) return string.Format(counter ? L.S.Import_Template_NoCounter : L.S.Import_Template_NoFileName, shown);
                distinct = true;
            }
            else if (token is "hh" or "mm" or "ss")
            {
                if (!file) return string.Format(L.S.Import_Template_NoTime, shown);
            }
            else if (token is not ("YYYY" or "YY" or "MM" or "DD"))
                return string.Format(L.S.Import_Template_Unknown, shown);
            i = end;
        }
        if (!file) return null;
        // The import cleans the name as it does a folder name; nothing left is an empty name.
        if (CardImportService.SanitizeFolderName(Expand(template, DateTime.Now, "IMG_0001", 1) ?? "").Length == 0)
            return L.S.Import_Pattern_Empty;
        return distinct ? null : L.S.Import_Pattern_NotUnique;
    }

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
