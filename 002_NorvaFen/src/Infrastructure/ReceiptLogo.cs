/*
 * Checks and prepares a receipt logo stored as a base64 PNG string. Validate rejects text that is
 * too long, fails to decode or exceeds MaxBytes. It also checks the leading signature bytes, the
 * IHDR header and the declared size, then decodes the image to confirm it has one frame of that
 * size. Decode validates before building a frozen WPF bitmap. Import reads a PNG or JPG file and
 * shrinks it through fixed edge limits until the PNG output fits MaxBytes, then validates that
 * output too.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
namespace NorvaFen.Infrastructure
{
    public static class ReceiptLogo
    {
        /// <summary>
        /// Upper bound on decoded logo bytes, shared by Validate and by Import's size loop.
        /// </summary>
        public const int MaxBytes=65536;
        public static void Validate(string base64)
        {
            if(string.IsNullOrEmpty(base64)) return;
            // 65536 bytes encode to 87384 base64 characters, so any longer string is rejected
            // before it is decoded.
            if(base64.Length>90000) throw new InvalidDataException("Логотип завеликий.");
            byte[] b; try{b=Convert.FromBase64String(base64);}catch(FormatException){throw new InvalidDataException("Некоректний логотип.");}
            var sig=new byte[]{137,80,78,71,13,10,26,10};
            // Needing 33 bytes keeps the signature and header reads up to offset 23 in range.
            if(b.Length<33 || b.Length>MaxBytes) throw new InvalidDataException("Некоректний логотип.");
            for(int i=0;i<8;i++) if(b[i]!=sig[i]) throw new InvalidDataException("Некоректний логотип.");
            if(System.Text.Encoding.ASCII.GetString(b,12,4)!="IHDR") throw new InvalidDataException("Некоректний логотип.");
            // Width and height are read as big-endian 32-bit values from the header chunk.
            long width=BigEndian(b,16),height=BigEndian(b,20);
            if(width<1 || height<1 || width>600 || height>600) throw new InvalidDataException("Некоректний логотип.");
            using(var s=new MemoryStream(b,false)){
                var decoder=BitmapDecoder.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
                // A real decode must agree with the header, so a file whose header differs from
                // its pixels is rejected.
                if(decoder.Frames.Count!=1 || decoder.Frames[0].PixelWidth!=width || decoder.Frames[0].PixelHeight!=height) throw new InvalidDataException("Некоректний логотип.");
            }
        }
        /// <summary>
        /// Combines four bytes, most significant first, into a long so values up to 0xFFFFFFFF stay
        /// positive; bytes 0,0,2,88 give 600.
        /// </summary>
        private static long BigEndian(byte[] b,int i){return ((long)b[i]<<24)|((long)b[i+1]<<16)|((long)b[i+2]<<8)|b[i+3];}
        public static BitmapSource Decode(string base64)
        {
            Validate(base64);
            // Validate returns silently on empty input, so the empty case is handled here as "no
            // logo".
            if(string.IsNullOrEmpty(base64)) return null;
            using(var s=new MemoryStream(Convert.FromBase64String(base64),false)){
                // OnLoad reads all pixels before the stream is disposed, and Freeze lets the
                // bitmap be used from other threads.
                var frame=BitmapFrame.Create(s,BitmapCreateOptions.None,BitmapCacheOption.OnLoad);
                frame.Freeze();
                return frame;
            }
        }
        public static string Import(string path)
        {
            var file=new FileInfo(path);
            var ext=file.Extension.ToLowerInvariant();
            // The extension and the 5 MB (5242880 byte) limit are checked before the file is
            // opened.
            if((ext!=".png"&&ext!=".jpg"&&ext!=".jpeg")||file.Length>5*1024*1024) throw new InvalidDataException("Оберіть PNG або JPG до 5 МБ.");
            using(var raw=File.OpenRead(path))
            using(var image=System.Drawing.Image.FromStream(raw,true,true))
            {
                // The decoded format is checked as well, because the extension alone does not
                // prove the content.
                if(image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Png.Guid && image.RawFormat.Guid!=System.Drawing.Imaging.ImageFormat.Jpeg.Guid) throw new InvalidDataException("Оберіть PNG або JPG до 5 МБ.");
                if(image.Width>4096 || image.Height>4096 || image.Width<1 || image.Height<1) throw new InvalidDataException("Зображення має бути не більше 4096 × 4096.");
                foreach(int maxEdge in new[]{600,400,250,150})
                {
                    // Ratio is capped at 1, so small images are never enlarged; a 1200×300 image
                    // at edge 600 gets min(1, 0.5, 2) = 0.5, giving 600×150.
                    double ratio=Math.Min(1d, Math.Min(maxEdge/(double)image.Width, maxEdge/(double)image.Height));
                    // Math.Max keeps thin images at least 1 pixel; 4096×1 at edge 150 would
                    // otherwise round to a height of 0.
                    using(var bmp=new System.Drawing.Bitmap(Math.Max(1,(int)(image.Width*ratio)),Math.Max(1,(int)(image.Height*ratio))))
                    {
                        using(var g=System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.Clear(System.Drawing.Color.Transparent);
                            g.InterpolationMode=System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                            g.DrawImage(image,0,0,bmp.Width,bmp.Height);
                        }
                        using(var output=new MemoryStream())
                        {
                            // Output is always PNG, even for JPG input, which matches the
                            // signature that Validate expects.
                            bmp.Save(output,System.Drawing.Imaging.ImageFormat.Png);
                            if(output.Length>MaxBytes) continue;
                            var encoded=Convert.ToBase64String(output.ToArray());
                            Validate(encoded);
                            return encoded;
                        }
                    }
                }
                // Reached only when even the 150-pixel version exceeds MaxBytes.
                throw new InvalidDataException("Логотип завеликий.");
            }
        }
    }
}
