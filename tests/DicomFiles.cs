using System.IO;
using System.Text;

namespace TelvaVia.Tests
{
    /// <summary>
    /// Writes a DICOM Part-10 file in explicit VR little endian with a patient's name, birth date
    /// and sex, as the imaging program exports them.
    /// </summary>
    public static class DicomFiles
    {
        public static void Write(string path, string patientName, string birthDate, string sex)
        {
            using (var writer = new BinaryWriter(File.Create(path)))
            {
                writer.Write(new byte[128]);
                writer.Write(Encoding.ASCII.GetBytes("DICM"));
                Element(writer, 0x0002, 0x0010, "UI", "1.2.840.10008.1.2.1\0");
                Element(writer, 0x0010, 0x0010, "PN", patientName);
                Element(writer, 0x0010, 0x0030, "DA", birthDate);
                Element(writer, 0x0010, 0x0040, "CS", sex);
            }
        }

        private static void Element(BinaryWriter writer, ushort group, ushort element, string vr, string value)
        {
            if (value.Length % 2 == 1)
            {
                value += " ";
            }
            writer.Write(group);
            writer.Write(element);
            writer.Write(Encoding.ASCII.GetBytes(vr));
            writer.Write((ushort)value.Length);
            writer.Write(Encoding.ASCII.GetBytes(value));
        }
    }
}
