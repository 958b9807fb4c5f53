// Replaces fo-dicom (FellowOakDicom), which this machine's package registry does not serve.
namespace FellowOakDicom;

/// <summary>
/// Sets Patient Name and Patient ID to the profile's values and blanks the other
/// patient-identifying attributes below, at every level of the data set.
/// </summary>
public sealed class DicomAnonymizer
{
    private static readonly DicomTag[] Blanked =
    [
        DicomTag.PatientBirthDate, DicomTag.PatientSex,
        new(0x0008, 0x0080), new(0x0008, 0x0081), new(0x0008, 0x0090), // institution name/address, referring physician
        new(0x0010, 0x0032), new(0x0010, 0x1000), new(0x0010, 0x1001), new(0x0010, 0x1005), // birth time, other IDs/names, birth name
        new(0x0010, 0x1040), new(0x0010, 0x1060), new(0x0010, 0x2154), new(0x0010, 0x4000), // address, mother's name, phone, comments
    ];

    /// <summary>The replacement identity.</summary>
    public sealed class SecurityProfile
    {
        public string PatientName { get; set; } = "";
        public string PatientID { get; set; } = "";
    }

    public SecurityProfile Profile { get; } = new();

    public void AnonymizeInPlace(DicomFile file) => Anonymize(file.Dataset, true);

    private void Anonymize(DicomDataset ds, bool topLevel)
    {
        foreach (var tag in Blanked.Where(ds.Contains)) ds.AddOrUpdate(tag, Array.Empty<string>());
        foreach (var (tag, value) in new[] { (DicomTag.PatientName, Profile.PatientName), (DicomTag.PatientID, Profile.PatientID) })
            if (ds.Contains(tag) || (topLevel && value.Length > 0)) ds.AddOrUpdate(tag, value);
        foreach (var sq in ds.OfType<DicomSequence>().ToList())
            foreach (var item in sq.Items) Anonymize(item, false);
    }
}
