/*
 * A data holder whose only member is a settable Message string.
 */
namespace WelneVia
{
    public class UploadCaseResponse
    {
        public string Message
        {
            get;
            set;
        }
    }
}
