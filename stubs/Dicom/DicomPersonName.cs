// Stand-in for the fo-dicom library, which the NuGet registry here does not serve: a person name
// (PN) value, "Family^Given^Middle^Prefix^Suffix", of which only the alphabetic group is read.
namespace Dicom
{
    public class DicomPersonName
    {
        public DicomPersonName(string value)
        {
            var components = (value ?? string.Empty).Split('=')[0].Split('^');
            Last = components[0].Trim();
            First = components.Length > 1 ? components[1].Trim() : string.Empty;
        }

        public string Last { get; }
        public string First { get; }
    }
}
