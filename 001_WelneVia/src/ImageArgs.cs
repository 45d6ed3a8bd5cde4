/*
 * Event arguments carrying one IUploadImage, set at construction and read-only afterwards.
 */
using System;

namespace WelneVia
{
    public class ImageArgs : EventArgs
    {
        public IUploadImage Image
        {
            get;
            private set;
        }

        public ImageArgs(IUploadImage image)
        {
            Image = image;
        }
    }
}
