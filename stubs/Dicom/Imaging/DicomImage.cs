// Stand-in for the fo-dicom library, which the NuGet registry here does not serve: opens a DICOM
// Part-10 file and gives its data set; the pixel data is stepped over, not decoded.
namespace Dicom.Imaging
{
    public class DicomImage
    {
        public DicomImage(string fileName)
        {
            Dataset = DicomFileReader.Read(fileName);
        }

        public DicomDataset Dataset { get; }
    }
}
