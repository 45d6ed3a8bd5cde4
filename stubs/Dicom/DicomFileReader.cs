// Stand-in for the fo-dicom library, which the NuGet registry here does not serve: reads a DICOM
// Part-10 file, the 128-byte preamble and "DICM", the meta group in explicit VR little endian, then
// the data set in the transfer syntax that (0002,0010) names (implicit or explicit VR little
// endian). Sequences and items are stepped over; only top-level elements are kept.
using System.IO;
using System.Linq;
using System.Text;

namespace Dicom
{
    internal static class DicomFileReader
    {
        private const string ImplicitVRLittleEndian = "1.2.840.10008.1.2";
        private const uint UndefinedLength = 0xFFFFFFFF;
        private const ushort ItemGroup = 0xFFFE;
        private const ushort Item = 0xE000;
        private const ushort ItemDelimitation = 0xE00D;
        private static readonly DicomTag TransferSyntaxUID = new DicomTag(0x0002, 0x0010);
        private static readonly string[] LongLengthVRs = { "OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV" };

        public static DicomDataset Read(string fileName)
        {
            using (var reader = new BinaryReader(File.OpenRead(fileName)))
            {
                reader.BaseStream.Seek(128, SeekOrigin.Begin);
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "DICM")
                {
                    throw new InvalidDataException(fileName + " is not a DICOM Part-10 file");
                }

                var meta = new DicomDataset();
                while (!AtEnd(reader) && PeekGroup(reader) == 0x0002)
                {
                    ReadElement(reader, true, meta);
                }

                var dataset = new DicomDataset();
                ReadDataset(reader, meta.Get<string>(TransferSyntaxUID, 0) != ImplicitVRLittleEndian, dataset);
                return dataset;
            }
        }

        /// <summary>
        /// Reads elements up to the end of the file or an item delimitation; a null dataset keeps
        /// nothing.
        /// </summary>
        private static void ReadDataset(BinaryReader reader, bool explicitVR, DicomDataset dataset)
        {
            while (!AtEnd(reader) && ReadElement(reader, explicitVR, dataset))
            {
            }
        }

        /// <summary>
        /// Returns false after an item delimitation.
        /// </summary>
        private static bool ReadElement(BinaryReader reader, bool explicitVR, DicomDataset dataset)
        {
            var group = reader.ReadUInt16();
            var element = reader.ReadUInt16();
            if (group == ItemGroup)
            {
                reader.ReadUInt32();
                return element != ItemDelimitation;
            }

            string vr = null;
            uint length;
            if (explicitVR)
            {
                vr = Encoding.ASCII.GetString(reader.ReadBytes(2));
                if (LongLengthVRs.Contains(vr))
                {
                    reader.ReadUInt16();
                    length = reader.ReadUInt32();
                }
                else
                {
                    length = reader.ReadUInt16();
                }
            }
            else
            {
                length = reader.ReadUInt32();
            }

            if (length == UndefinedLength)
            {
                // A sequence, encapsulated pixel data, or UN of undefined length, whose content is
                // implicit VR.
                SkipItems(reader, explicitVR && vr != "UN");
            }
            else
            {
                var value = reader.ReadBytes((int)length);
                dataset?.Add(new DicomTag(group, element), value);
            }

            return true;
        }

        /// <summary>
        /// Steps over items up to the sequence delimitation.
        /// </summary>
        private static void SkipItems(BinaryReader reader, bool explicitVR)
        {
            while (!AtEnd(reader))
            {
                reader.ReadUInt16();
                var element = reader.ReadUInt16();
                var length = reader.ReadUInt32();
                if (element != Item)
                {
                    return;
                }

                if (length == UndefinedLength)
                {
                    ReadDataset(reader, explicitVR, null);
                }
                else
                {
                    reader.BaseStream.Seek(length, SeekOrigin.Current);
                }
            }
        }

        private static ushort PeekGroup(BinaryReader reader)
        {
            var group = reader.ReadUInt16();
            reader.BaseStream.Seek(-2, SeekOrigin.Current);
            return group;
        }

        private static bool AtEnd(BinaryReader reader)
        {
            return reader.BaseStream.Position >= reader.BaseStream.Length;
        }
    }
}
