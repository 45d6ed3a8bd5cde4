// Stand-in for the cloud portal's analysis, which is not rebuilt: a one-page PDF that names what
// was uploaded.
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CloudPortal
{
    public static class AnalysisPdf
    {
        public static byte[] Create(params string[] lines)
        {
            var content = new StringBuilder("BT /F1 14 Tf 72 770 Td");
            foreach (var line in lines)
            {
                content.AppendFormat(" ({0}) Tj 0 -24 Td", line.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)"));
            }
            content.Append(" ET");

            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", content.Length, content),
            };

            var latin1 = Encoding.GetEncoding(28591);
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(latin1.GetByteCount(pdf.ToString()));
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }

            var xref = latin1.GetByteCount(pdf.ToString());
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (var offset in offsets)
            {
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return latin1.GetBytes(pdf.ToString());
        }
    }
}
