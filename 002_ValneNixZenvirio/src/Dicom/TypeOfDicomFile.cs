/*
 * Four categories for classifying a file by its DICOM format.
 */
using Dicom;

namespace ValneNixZenvirio.Dicom
{
    public enum TypeOfDicomFile
    {
        NotDicom,
        Dicom3File,
        DicomOldTypeFile,
        DicomUnknownTransferSyntax
    }
}
