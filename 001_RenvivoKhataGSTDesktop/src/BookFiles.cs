/*
 * Maps companies and financial years to paths and keys. It parses company ids and year labels out
 * of colon-separated keys, turns a year label into a file-name stem, and hands each stem to
 * StorageNames.ResolveBook for the actual path. New company folders take a sequence number one
 * past the highest number found in the existing folder names. A company.json marker in each folder
 * records the id and display name, and every failure while writing or reading it is swallowed.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Renvivo.KhataGST.Desktop;

/// <summary>
/// Where the books live on disk, and how a file is told apart from a company folder.
///
/// Each company has its own folder. Inside a folder there is one file per financial year, and a marker
/// file that says which company the folder holds.
/// </summary>
internal static class BookFiles
{
    /// <summary>
    /// Stems for the install-wide file and each company's own file; a year stem always begins
    /// "FY_", so it cannot equal either of these.
    /// </summary>
    public const string InstanceStem = "instance";
    public const string CompanyStem = "company";

    public const string CompanyMarker = "company.json";

    /// <summary>
    /// A folder location in the folder map is stored with this prefix so it cannot be mistaken for a
    /// company key.
    /// </summary>
    public const string FolderMapPrefix = "folder:";

    /// <summary>
    /// The head of a company marker key ("company:&lt;companyId&gt;:..."). The company id is a GUID.
    /// </summary>
    public const string CompanyKeyHead = "company:";

    /// <summary>
    /// A financial-year book key: a company marker's key, then ":fy:", then the year. The year is
    /// a label the person enters ("2023-24"), not something the software interprets.
    /// </summary>
    public const string YearMid = ":fy:";

    /// <summary>The company id inside a company marker's key, or null when the key is not one.</summary>
    public static string? CompanyIdOf(string? key)
    {
        // Ordinal comparison keeps key matching independent of the current culture; a null, empty
        // or foreign key gives null.
        if (string.IsNullOrEmpty(key) || !key.StartsWith(CompanyKeyHead, StringComparison.Ordinal)) return null;
        // The id runs up to the next ':'. With no further ':', IndexOf gives -1, and an empty id
        // makes cidEnd equal to the head length; both return null. "company:abc:fy:2023-24:" gives
        // "abc", while "company:abc" gives null.
        var cidEnd = key.IndexOf(':', CompanyKeyHead.Length);
        return cidEnd <= CompanyKeyHead.Length ? null : key[CompanyKeyHead.Length..cidEnd];
    }

    /// <summary>The year inside a financial-year book's key, or null when the key is not one.</summary>
    public static string? YearOf(string? key)
    {
        var companyId = CompanyIdOf(key);
        if (companyId == null) return null;
        // Index just past the id, where ":fy:" must begin.
        var at = CompanyKeyHead.Length + companyId.Length;
        // "company:<id>" then ":fy:"; anything after the year's own ':' is ignored.
        if (at + YearMid.Length > key!.Length || string.CompareOrdinal(key, at, YearMid, 0, YearMid.Length) != 0) return null;
        var yearStart = at + YearMid.Length;
        // The year must be closed by a ':'. "company:abc:fy:2023-24:x" gives "2023-24", while a
        // key ending right after the year, or with an empty year, gives null.
        var yearEnd = key.IndexOf(':', yearStart);
        return yearEnd <= yearStart ? null : key[yearStart..yearEnd];
    }

    /// <summary>A safe file-name stem for a year label — letters, digits, '_' and nothing else.</summary>
    public static string YearStem(string year)
    {
        var sb = new System.Text.StringBuilder("FY_");
        // Null and surrounding blanks are dropped, and every other non-letter, non-digit
        // character, inner spaces included, becomes '_'. char.IsLetterOrDigit also keeps letters
        // of non-Latin scripts. "2023-24" gives "FY_2023_24".
        foreach (var c in (year ?? "").Trim())
            sb.Append(char.IsLetterOrDigit(c) ? c : '_');
        var stem = sb.ToString();
        // The cap counts the "FY_" prefix, so at most 37 characters of the label survive.
        if (stem.Length > 40) stem = stem[..40];
        // An empty or all-blank label leaves only the prefix and becomes "FY_unnamed". Labels that
        // differ only in punctuation, such as "2023-24" and "2023/24", get the same stem.
        return stem == "FY_" ? "FY_unnamed" : stem;
    }

    /// <summary>A year's file inside its company's folder.</summary>
    public static string YearPath(string companyFolder, string year) =>
        StorageNames.ResolveBook(companyFolder, YearStem(year));

    /// <summary>A company's own file inside its folder.</summary>
    public static string CompanyPath(string companyFolder) =>
        StorageNames.ResolveBook(companyFolder, CompanyStem);

    /// <summary>The file for this copy of KhataGST itself — no company, each install its own.</summary>
    public static string InstancePath(string booksFolder) =>
        StorageNames.ResolveBook(booksFolder, InstanceStem);

    /// <summary>
    /// Pads to at least three digits using invariant culture: 7 gives "Company_007", 1234 gives
    /// "Company_1234".
    /// </summary>
    public static string FolderName(int seq) => "Company_" + seq.ToString("000", CultureInfo.InvariantCulture);

    /// <summary>The next sequence number, one above the highest found among the folders already made.</summary>
    public static int NextSequence(IEnumerable<string> existingFolders)
    {
        int max = 0;
        foreach (var f in existingFolders)
        {
            if (string.IsNullOrEmpty(f)) continue;
            // All digits in a name are joined and parsed as one number: "Company_007" gives 7,
            // "Company_007 (2)" gives 72. A name with no digits, or with more digits than fit an
            // int, fails TryParse and is skipped.
            if (int.TryParse(new string(f.Where(char.IsDigit).ToArray()), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) && n > max) max = n;
        }
        // An empty list, or one with no usable numbers, gives 1.
        return max + 1;
    }

    /// <summary>Say in the folder itself which company lives there and under which name.
    ///
    /// The NAME is written so a person can tell the folders apart; the ID is what the software uses.</summary>
    public static void WriteMarker(string folderPath, string companyId, string name)
    {
        try
        {
            var json = JsonSerializer.Serialize(new
            {
                note = "KhataGST company folder. The id is what the software uses; the name is here so a person can tell which shop this folder holds, and is refreshed when the shop is renamed.",
                id = companyId,
                name = name ?? "",
                created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            }, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // Overwrites any existing marker. Every failure is swallowed, so callers cannot tell
            // whether the marker was written.
            File.WriteAllText(Path.Combine(folderPath, CompanyMarker), json);
        }
        catch { /* informational only */ }
    }

    public static string? ReadMarkerId(string folderPath) => ReadMarkerField(folderPath, "id");

    public static string? ReadMarkerName(string folderPath) => ReadMarkerField(folderPath, "name");

    private static string? ReadMarkerField(string folderPath, string field)
    {
        try
        {
            var path = Path.Combine(folderPath, CompanyMarker);
            if (!File.Exists(path)) return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            // A missing file, invalid JSON or a missing field gives null. So does a non-string
            // value, because GetString throws and the catch returns null. A JSON null also gives
            // null.
            return doc.RootElement.TryGetProperty(field, out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }
}
