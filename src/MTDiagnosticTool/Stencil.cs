/*
 * Represents a stencil image file and loads a small thumbnail for it while it is being
 * constructed. The thumbnail is read from a cache subfolder of the stencil's folder when present.
 * Otherwise the source image is decoded, scaled, and saved into that cache as PNG so the next load
 * can reuse it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using Cinch;

namespace MTDiagnosticTool
{
    public class Stencil
    {
        private string name;
        private string path;
        private string fileName;
        private BitmapSource thumb;
        /// <summary>
        /// fileName may include folders, but only its last part is kept. path must end with a
        /// separator, since it is joined to the file name by plain concatenation. Decoding errors
        /// from LoadThumbImage propagate out of this constructor.
        /// </summary>
        public Stencil(string fileName, string path)
        {
            this.fileName = Path.GetFileName(fileName);
            this.path = path;
            name = Path.GetFileNameWithoutExtension(fileName);
            LoadThumbImage();
        }
        public string FilePath
        {
            get
            {
                return this.path;
            }
            set
            {
                path = value;
            }
        }

        public string FileName
        {
            get
            {
                return this.fileName;
            }
            set
            {
                this.fileName = value;
            }
        }

        public string Name
        {
            get
            {
                return this.name;
            }
            set
            {
                this.name = value;
            }
        }

        public BitmapSource Thumb
        {
            get
            {
                return thumb;
            }
            set
            {
                thumb = value;
            }
        }

        /// <summary>
        /// Example: with path "C:\Stencils\" and fileName "star.png", this reads
        /// "C:\Stencils\cache\star.png" when that file exists, and otherwise decodes
        /// "C:\Stencils\star.png" and writes the cache file.
        /// </summary>
        private void LoadThumbImage()
        {
            string thumbFile = path + @"cache\" + fileName;
            
            if (File.Exists(thumbFile))
            {
                System.Windows.Media.Imaging.BitmapDecoder tdecoder = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(thumbFile), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                // OnLoad reads the whole image at creation so the file is not held open. Freeze
                // makes the frame read-only and usable from other threads.
                tdecoder.Frames[0].Freeze();
                this.thumb = tdecoder.Frames[0];
            }
            else
            {
                System.Windows.Media.Imaging.BitmapDecoder decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(new Uri(path + fileName), System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);

                var originalFrame = decoder.Frames[0];
                // Width is in device-independent units, equal to the pixel width times 96 over
                // DpiX, so this factor maps any source to 64 by 64 pixels. For example, 256 pixels
                // at 192 dpi is 128 units wide: 64/128*96/192 = 0.25, giving 64 pixels. Width and
                // height scale independently, so the aspect ratio is not kept.
                var transformedBitmap = new TransformedBitmap(originalFrame, new System.Windows.Media.ScaleTransform(64 / originalFrame.Width * 96 / originalFrame.DpiX, 64 / originalFrame.Height * 96 / originalFrame.DpiY, 0, 0));
                var frame = System.Windows.Media.Imaging.BitmapFrame.Create(transformedBitmap);
                frame.Freeze();

                
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(frame);
                // FileMode.Create overwrites an existing cache file, and it throws if the cache
                // folder does not exist.
                using (var filestream = new FileStream(thumbFile, FileMode.Create))
                {
                    encoder.Save(filestream);
                }
                
                thumb = frame;
            }
        }

    }
}
