/*
 * Writes a thumbnail of an image file that fits a width*height box, keeping the aspect ratio and
 * the source format.
 */
using System;
using System.Drawing;
using System.IO;
using Kingdee.BOS.Util;

namespace Kingdee.BOS.FileServer.Core.Utils
{
	public static class ResizePicture
	{
		/// <summary>
		/// 生成不超出 nailsize（“宽*高”，为空时 100*100）、保持宽高比、与原图同格式的缩略图；width、height 返回原图尺寸
		/// </summary>
		public static void Convert(string source, string target, ref string nailsize, ref int width, ref int height)
		{
			if (ObjectUtils.IsNullOrEmptyOrWhiteSpace(nailsize))
			{
				nailsize = "100*100";
			}
			string[] size = nailsize.Split('*');
			using (FileStream input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				Image image;
				try
				{
					image = Image.FromStream(input);
				}
				catch (Exception)
				{
					// An unreadable image returns silently, with no thumbnail written and width
					// and height unchanged.
					return;
				}
				using (image)
				{
					width = image.Width;
					height = image.Height;
					// For example, 400x200 with "100*100" gives scale = min(0.25, 0.5) = 0.25, so
					// 100x50. Math.Max keeps each side at least 1 pixel.
					double scale = Math.Min(double.Parse(size[0]) / width, double.Parse(size[1]) / height);
					using (Bitmap nail = new Bitmap(image, Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale))))
					using (FileStream output = File.Create(target))
					{
						nail.Save(output, image.RawFormat);
					}
				}
			}
		}
	}
}
