namespace ElreTix.Legal;

/// <summary>
/// The fixed texts every report carries, in the report language (<c>Report:Language</c>):
/// "en" gives English, anything else Slovene, the default.
/// </summary>
public static class LegalNotices
{
    /// <summary>Heading of the Word report.</summary>
    public static string ReportTitle(string language) =>
        IsEnglish(language) ? "Drarotec analysis report" : "Poročilo analize Drarotec";

    /// <summary>Shown in place of the findings table when the analysis found nothing.</summary>
    public static string NoFindings(string language) =>
        IsEnglish(language) ? "The analysis reported no findings." : "Analiza ni zaznala nobene ugotovitve.";

    /// <summary>The not-a-medical-device notice, on every page of the report (the wording the start-up log carries).</summary>
    public static string ReportDisclaimer(string language) => IsEnglish(language)
        ? "Not a medical device and not intended for diagnosis. ElreTix transfers images to Drarotec and presents Drarotec's results; every finding must be verified by a qualified dentist. The results shown in the Drarotec application are authoritative."
        : "Ni medicinski pripomoček in ni namenjen postavljanju diagnoz. ElreTix prenaša slike v Drarotec in prikazuje rezultate Drarotec; vsako ugotovitev mora preveriti usposobljen zobozdravnik. Merodajni so rezultati, prikazani v aplikaciji Drarotec.";

    private static bool IsEnglish(string? language) =>
        string.Equals(language?.Trim(), "en", StringComparison.OrdinalIgnoreCase);
}
