// Stand-in for the fo-dicom library, which the NuGet registry here does not serve: the top-level
// elements of a data set, kept as their raw value bytes.
using System;
using System.Collections.Generic;
using System.Text;

namespace Dicom
{
    public class DicomDataset
    {
        private readonly Dictionary<DicomTag, byte[]> _values = new Dictionary<DicomTag, byte[]>();

        internal void Add(DicomTag tag, byte[] value)
        {
            _values[tag] = value;
        }

        /// <summary>
        /// The n-th of the backslash-separated values of a text element, as a string or a
        /// DicomPersonName; an absent tag or value gives null.
        /// </summary>
        public T Get<T>(DicomTag tag, int n)
        {
            byte[] raw;
            if (!_values.TryGetValue(tag, out raw))
            {
                return default(T);
            }

            var values = TextEncoding().GetString(raw).TrimEnd(' ', '\0').Split('\\');
            if (n < 0 || n >= values.Length)
            {
                return default(T);
            }

            var value = values[n].Trim(' ', '\0');
            if (typeof(T) == typeof(DicomPersonName))
            {
                return (T)(object)new DicomPersonName(value);
            }

            return (T)Convert.ChangeType(value, typeof(T));
        }

        // The default repertoire is read as Latin-1, which keeps ASCII as it is; "ISO_IR 192" is
        // UTF-8.
        private Encoding TextEncoding()
        {
            byte[] raw;
            if (_values.TryGetValue(DicomTag.SpecificCharacterSet, out raw) &&
                Encoding.ASCII.GetString(raw).Contains("ISO_IR 192"))
            {
                return Encoding.UTF8;
            }

            return Encoding.GetEncoding(28591);
        }
    }
}
