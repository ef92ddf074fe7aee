// Stand-in for the outside library Telderix.Applications.Common: ImageMerge joins images one under
// (or beside) the other into one file with System.Drawing.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Telderix.Applications.Common
{
    public static class ImageMerge
    {
        public static void JoinImages(List<string> files, string output, ImageFormat format, bool vertical)
        {
            var streams = files.Select(f => new FileStream(f, FileMode.Open, FileAccess.Read)).ToList();
            try
            {
                var images = streams.Select(Image.FromStream).ToList();
                int width = vertical ? images.Max(i => i.Width) : images.Sum(i => i.Width);
                int height = vertical ? images.Sum(i => i.Height) : images.Max(i => i.Height);
                using (var joined = new Bitmap(width, height))
                {
                    using (var graphics = Graphics.FromImage(joined))
                    {
                        graphics.Clear(Color.White);
                        int offset = 0;
                        foreach (var image in images)
                        {
                            graphics.DrawImage(image, vertical ? 0 : offset, vertical ? offset : 0, image.Width, image.Height);
                            offset += vertical ? image.Height : image.Width;
                            image.Dispose();
                        }
                    }
                    using (var outStream = new FileStream(output, FileMode.Create, FileAccess.Write))
                    {
                        joined.Save(outStream, format);
                    }
                }
            }
            finally
            {
                streams.ForEach(s => s.Dispose());
            }
        }
    }
}
