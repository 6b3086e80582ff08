using System;
using System.IO;
using Cvb;
using Xunit;

// The native stand-in keeps library-wide state (the A and R steps), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Test images: dark shapes on a bright ground
/// </summary>
static class Draw
{
	/// <summary>
	/// A one-plane image, ink where dark(x, y) holds and ground elsewhere
	/// </summary>
	public static Image.IMG Image(int width, int height, Func<double, double, bool> dark, byte ink = 40, byte ground = 220)
	{
		byte[] data = new byte[width * height];
		for (int y = 0; y < height; y++)
			for (int x = 0; x < width; x++)
				data[y * width + x] = dark(x, y) ? ink : ground;
		return Cvb.Image.CreateImage(width, height, 1, data);
	}

	/// <summary>
	/// An L filling three quarters of a 40 x 40 square centred at (cx, cy), turned by angle degrees
	/// </summary>
	public static Func<double, double, bool> L(double cx, double cy, double angle = 0)
	{
		double c = Math.Cos(angle * Math.PI / 180), s = Math.Sin(angle * Math.PI / 180);
		return (x, y) =>
		{
			double u = c * (x - cx) + s * (y - cy), v = c * (y - cy) - s * (x - cx);
			return u >= -20 && u < 20 && v >= -20 && v < 20 && (u < 0 || v < 0);
		};
	}

	/// <summary>
	/// An L model trained at (30, 30) in a 60 x 60 image, feature window -25..25
	/// </summary>
	public static ShapeFinder.SF LModel()
	{
		return ShapeFinder.CreateSFFromImage(Image(60, 60, L(30, 30)), 0, 30, 30, -25, -25, 25, 25, 40, ShapeFinder.TSFGradientType.SFF_Sobel);
	}

	/// <summary>
	/// A file name in the temporary folder that no file has yet
	/// </summary>
	public static string TempName(string suffix)
	{
		return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + suffix);
	}
}
