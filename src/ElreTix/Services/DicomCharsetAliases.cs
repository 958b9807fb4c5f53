using FellowOakDicom;
using System.Text;

namespace ElreTix.Services;

public static class DicomCharsetAliases
{
    /// <summary>
    /// A single table of terms and encodings; every spelling variant that Register builds comes
    /// from these rows.
    /// </summary>
    private static readonly (string Term, string Encoding)[] Standard = new[]
    {
            // Defined terms and the .NET encodings for them (native or via the code-page provider).
            ("ISO_IR 13",      "shift_jis"),     // JIS X 0201
            ("ISO_IR 100",     "iso-8859-1"),    // Latin-1
            ("ISO_IR 101",     "iso-8859-2"),    // Latin-2
            ("ISO_IR 109",     "iso-8859-3"),    // Latin-3
            ("ISO_IR 110",     "iso-8859-4"),    // Latin-4
            ("ISO_IR 126",     "iso-8859-7"),    // Greek
            ("ISO_IR 127",     "iso-8859-6"),    // Arabic
            ("ISO_IR 138",     "iso-8859-8"),    // Hebrew
            ("ISO_IR 144",     "iso-8859-5"),    // Cyrillic
            ("ISO_IR 148",     "iso-8859-9"),    // Latin-5
            ("ISO_IR 149",     "x-cp20949"),     // Korean
            ("ISO_IR 166",     "windows-874"),   // Thai
            ("ISO_IR 192",     "utf-8"),         // Unicode (UTF-8)
            // ISO 2022 escape-sequence variants.
            ("ISO 2022 IR 6",  "us-ascii"),      // ASCII
            ("ISO 2022 IR 13", "shift_jis"),     // JIS X 0201 in an ISO 2022 stream
            ("ISO 2022 IR 87", "iso-2022-jp"),   // JIS X 0208
            ("ISO 2022 IR 100", "iso-8859-1"),
            ("ISO 2022 IR 101", "iso-8859-2"),
            ("ISO 2022 IR 109", "iso-8859-3"),
            ("ISO 2022 IR 110", "iso-8859-4"),
            ("ISO 2022 IR 127", "iso-8859-6"),
            ("ISO 2022 IR 126", "iso-8859-7"),
            ("ISO 2022 IR 138", "iso-8859-8"),
            ("ISO 2022 IR 144", "iso-8859-5"),
            ("ISO 2022 IR 148", "iso-8859-9"),
            ("ISO 2022 IR 149", "x-cp20949"),
            ("ISO 2022 IR 159", "iso-2022-jp"),  // JIS X 0212
            ("ISO 2022 IR 166", "windows-874"),
            ("ISO 2022 IR 58",  "gb2312"),       // GB 2312 (.NET's EUC-CN)
        };
    /// <summary>
    /// An empty separator makes the run-together spelling, for example "ISO_IR100" becomes
    /// "ISOIR100".
    /// </summary>
    private static readonly string[] Separators = new[] { " ", "_", "-", "" };
    private static readonly Dictionary<string, string> s_canonical = new(StringComparer.Ordinal);
    /// <summary>
    /// Guards s_registered and every write to s_canonical.
    /// </summary>
    private static readonly object Gate = new();
    private static bool s_registered;

    /// <summary>
    /// Registers the missing code pages and the variant spellings once per process; idempotent and thread-safe.
    /// </summary>
    public static void Register()
    {
        lock (Gate)
        {
            if (s_registered)
                return;
            // The flag is set before the work starts, so a failure partway through is never
            // retried.
            s_registered = true;

            try { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }
            catch { /* keep whatever provider is registered */ }

            foreach (var (term, encoding) in Standard)
            {
                // Splitting on both space and underscore turns "ISO_IR 100" into three tokens,
                // which gives 4 × 4 = 16 spellings.
                foreach (var variant in Variants(term.Split(' ', '_')))
                {
                    // Each spelling, as is and in lower case, maps back to its defined term and is registered
                    // with fo-dicom so an oddly spelled Specific Character Set still decodes.
                    string[] spellings = { variant, variant.ToLowerInvariant() };
                    foreach (string spelling in spellings)
                    {
                        // Both ISO_IR 13 and ISO 2022 IR 13 write into the one map; any spelling
                        // the two rows share points to the later term.
                        s_canonical[spelling] = term;
                        // A defined term itself is not registered again with fo-dicom, which is
                        // expected to know it already.
                        if (spelling != term)
                        {
                            try { DicomEncoding.RegisterEncoding(spelling, encoding); }
                            catch { /* keep going */ }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The defined term <paramref name="value"/> resolves to — bare or in any registered variant spelling;
    /// unrecognized values come back trimmed.
    /// </summary>
    public static string Canonical(string value)
    {
        // Register runs on every call, and it returns at once after the first time.
        Register();
        
        // Trim whitespace ahead of time
        string trim = value.Trim();
        
        // Return the defined term if it is known, otherwise the trimmed value.
        if (s_canonical.TryGetValue(trim, out var found))
            return found;               
        return trim;
    }

    /// <summary>
    /// Every spelling of <paramref name="tokens"/> joined by each of the separators (space, underscore,
    /// hyphen, nothing) at every boundary.
    /// </summary>
    private static IEnumerable<string> Variants(string[] tokens)
    {
        // Expects at least one token; an empty array would throw here.
        IEnumerable<string> variants = new[] { tokens[0] };
        for (int i = 1; i < tokens.Length; i++)
        {
            string token = tokens[i];
            // ToList materializes each round, so the loop's variable is not captured by a deferred
            // query.
            variants = variants.SelectMany(prefix => Separators.Select(sep => prefix + sep + token)).ToList();
        }
        return variants;
    }
}
