using System;

namespace CyveTor.Client.Storage.ServerCommunication.V3.Resources
{
    /// <summary>
    /// Format is the image type, e.g. "png"; Image holds its bytes.
    /// </summary>
    public class ScreenshotResource
    {
        public DateTime Time { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public long Sequence { get; set; }
        public string Format { get; set; }
        public byte[] Image { get; set; }
    }
}
