using System;

namespace WelneVia
{
    /// <summary>
    /// The patient and file of one upload, as CloudService sends them.
    /// </summary>
    public interface IUploadImage
    {
        string ID { get; }
        string FileName { get; }
        string FirstName { get; }
        string LastName { get; }
        string FullName { get; }
        int Age { get; }
        int Gender { get; }
        DateTime CephDate { get; }
    }
}
