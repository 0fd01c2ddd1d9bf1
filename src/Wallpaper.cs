using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace APODWallpaper
{
    public sealed class Wallpaper
    {
        Wallpaper() { }

        const string IMAGE_FILE_NAME = "apod_wallpaper";
        const int SPI_SETDESKWALLPAPER = 20;
        const int SPIF_UPDATEINIFILE = 0x01;
        const int SPIF_SENDWININICHANGE = 0x02;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        static extern int SystemParametersInfo(int uAction, int uParam, string lpvParam, int fuWinIni);

        public enum Style : int
        {
            Tiled,
            Centered,
            Stretched,
            ScaledAndCentered
        }

        public static Image scaleToScreenResolution(Image image)
        {
            var screenWidth = Screen.PrimaryScreen.WorkingArea.Width;
            var screenHeight = Screen.PrimaryScreen.WorkingArea.Height;
            double ratioX = (double)screenWidth / image.Width;
            double ratioY = (double)screenHeight / image.Height;
            double ratio = ratioX;
            if (ratioY < ratio)
                ratio = ratioY;
            screenWidth = (int)Math.Round(image.Width * ratio);
            screenHeight = (int)Math.Round(image.Height * ratio);
            
            Bitmap newImage = new Bitmap(screenWidth, screenHeight);
            Graphics g = Graphics.FromImage(newImage);
            g.CompositingQuality = CompositingQuality.HighQuality;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.DrawImage(image, 0, 0, newImage.Width, newImage.Height);
            g.Dispose();
            return newImage;
        }

        public static void Set(Uri uri, Style style)
        {
            var url = uri.ToString();
            MemoryStream stream;
            using (var client = new WebClient())
                stream = new MemoryStream(client.DownloadData(url));
            var img = Image.FromStream(stream);
            if (style == Style.ScaledAndCentered)
            {
                using (var original = img)
                    img = scaleToScreenResolution(original);
            }
            var qualityParam = new EncoderParameter(Encoder.Quality, 100L);
            string mimeType;
            string fileName;
            if (System.Environment.OSVersion.Version.Major >= 6)
            {
                mimeType = "image/jpeg";
                fileName = IMAGE_FILE_NAME + ".jpg";
            }
            else
            {
                mimeType = "image/bmp";
                fileName = IMAGE_FILE_NAME + ".bmp";
            }
            var encoder = getEncoderInfo(mimeType);
            if (encoder == null)
                throw new ApplicationException("Could not get image codec encoder!");
            var encoderParams = new EncoderParameters(1);
            encoderParams.Param[0] = qualityParam;
            String wallpaper_filename = Path.Combine(Path.GetTempPath(), fileName);
#if !(DEBUG)
            img.Save(wallpaper_filename, encoder, encoderParams);
#endif
            img.Dispose();
            stream.Close();
            Trace.WriteLine("Start set wallpaper path: " + wallpaper_filename + " style: " + style);
            RegistryKey key = Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", true);
            key.SetValue(@"Wallpaper", wallpaper_filename);
            if (style == Style.Stretched)
            {
                key.SetValue(@"WallpaperStyle", "2");
                key.SetValue(@"TileWallpaper", "0");
            }
            if (style == Style.Centered || style == Style.ScaledAndCentered)
            {
                key.SetValue(@"WallpaperStyle", "1");
                key.SetValue(@"TileWallpaper", "0");
            }
            if (style == Style.Tiled)
            {
                key.SetValue(@"WallpaperStyle", "1");
                key.SetValue(@"TileWallpaper", "1");
            }
#if !(DEBUG)            
            SystemParametersInfo(SPI_SETDESKWALLPAPER,
                                 0,
                                 wallpaper_filename,
                                 SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
#endif
            Trace.WriteLine("Done set wallpaper path: " + wallpaper_filename +
                            " style: " + key.GetValue(@"WallpaperStyle") +
                            " tile: " + key.GetValue(@"TileWallpaper"));
            key.Close();
        }

        private static ImageCodecInfo getEncoderInfo(String mimeType)
        {
            ImageCodecInfo[] encoders = ImageCodecInfo.GetImageEncoders();
            for (int j = 0; j < encoders.Length; ++j)
            {
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }
    }
}
