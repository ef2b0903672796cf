// Tesseract 5.2.0 has no Pix.SaveToMemory; this extension hands on to the package's own Pix.Save
// through a temporary file and returns the encoded bytes.
using System.IO;

namespace Tesseract
{
    public static class PixExtensions
    {
        public static byte[] SaveToMemory(this Pix pix, ImageFormat format)
        {
            var path = Path.GetTempFileName();
            try
            {
                pix.Save(path, format);
                return File.ReadAllBytes(path);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
