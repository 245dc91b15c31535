// Stand-in for the Ingeo GIS COM API (type library Ingeo; Windows only, not to be had here): an off-screen image over a
// System.Drawing bitmap, made when its surface is first asked for (after the size and resolution are set).
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Ingeo
{
	internal class InImage : IInImage
	{
		private Bitmap FBitmap;
		private PaintSurface FSurface;

		public int Width { get; set; }
		public int Height { get; set; }
		public int ResolutionX { get; set; }
		public int ResolutionY { get; set; }

		public IIngeoPaintSurface Surface
		{
			get
			{
				if (FSurface == null)
				{
					FBitmap = new Bitmap(Width, Height);
					FBitmap.SetResolution(ResolutionX, ResolutionY);
					FSurface = new PaintSurface(FBitmap);
				}
				return FSurface;
			}
		}

		public void SaveToFile(string fileName)
		{
			((PaintSurface)Surface).Flush();
			ImageFormat format;
			switch (Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".jpg": case ".jpeg": format = ImageFormat.Jpeg; break;
				case ".gif": format = ImageFormat.Gif; break;
				case ".bmp": format = ImageFormat.Bmp; break;
				case ".tif": case ".tiff": format = ImageFormat.Tiff; break;
				default: format = ImageFormat.Png; break;
			}
			FBitmap.Save(fileName, format);
		}
	}
}
