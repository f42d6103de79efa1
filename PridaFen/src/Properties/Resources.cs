using System.Drawing;
using System.Resources;

namespace PridaFen.Properties
{
    /// <summary>
    /// The images of PridaFen, read from Properties/Resources.resx.
    /// </summary>
    internal static class Resources
    {
        private static readonly ResourceManager resourceManager = new ResourceManager("PridaFen.Properties.Resources", typeof(Resources).Assembly);

        internal static Bitmap status_background
        {
            get { return (Bitmap)resourceManager.GetObject("status_background"); }
        }
    }
}
