// Stand-in for the fo-dicom library, which the NuGet registry here does not serve: only the tags
// that ZenvirioService reads.
namespace Dicom
{
    public sealed class DicomTag
    {
        public static readonly DicomTag SpecificCharacterSet = new DicomTag(0x0008, 0x0005);
        public static readonly DicomTag PatientName = new DicomTag(0x0010, 0x0010);
        public static readonly DicomTag PatientBirthDate = new DicomTag(0x0010, 0x0030);
        public static readonly DicomTag PatientSex = new DicomTag(0x0010, 0x0040);

        public DicomTag(ushort group, ushort element)
        {
            Group = group;
            Element = element;
        }

        public ushort Group { get; }
        public ushort Element { get; }

        public override bool Equals(object obj)
        {
            var other = obj as DicomTag;
            return other != null && other.Group == Group && other.Element == Element;
        }

        public override int GetHashCode()
        {
            return (Group << 16) | Element;
        }
    }
}
