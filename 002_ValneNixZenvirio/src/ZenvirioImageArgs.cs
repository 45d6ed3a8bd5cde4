using System;

namespace ValneNixZenvirio
{
    /// <summary>
    /// Carries one image to ZenvirioImageReceived handlers; the image is set once, in the
    /// constructor.
    /// </summary>
    public class ZenvirioImageArgs : EventArgs
    {
        public ZenvirioImage Image { get; private set; }

        public ZenvirioImageArgs(ZenvirioImage image)
        {
            Image = image;
        }
    }
}
