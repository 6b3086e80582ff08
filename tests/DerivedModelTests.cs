using System;
using Cvb;
using Xunit;

/// <summary>
/// Models from geometry, models derived from others and the image helpers
/// </summary>
public class DerivedModelTests
{
	static readonly Image.IMG Upright = Draw.Image(100, 100, Draw.L(50, 50));

	static int[] Search(ShapeFinder.SF sf, Image.IMG img)
	{
		int x, y, cls, votes;
		Image.IMG accu;
		if (!ShapeFinder.SFSearch(sf, img, 0, 0, 0, 99, 99, 1, out x, out y, out cls, out votes, out accu))
			return null;
		Image.ReleaseObject(accu);
		return new[] { x, y, cls, votes };
	}

	[Fact]
	public void ModelsFromGeometryFindTheirShapes()
	{
		ShapeFinder.SF circle = ShapeFinder.CreateSFCircle(12, 40, ShapeFinder.TSFGradientType.SFF_Sobel);
		Assert.Equal(75, ShapeFinder.GetSFFeatureNumber(circle));
		int[] found = Search(circle, Draw.Image(100, 100, (x, y) => (x - 60) * (x - 60) + (y - 35) * (y - 35) < 144));
		Assert.InRange(found[0], 59, 61);
		Assert.InRange(found[1], 34, 36);

		// A vertical segment has its edges pointing along +x: it lies on a dark-to-bright edge.
		using (SharedSF segment = ShapeFinder.CreateSharedSFSegment(-90, 30, 40, ShapeFinder.TSFGradientType.SFF_Sobel))
		{
			found = Search(segment, Draw.Image(100, 100, (x, y) => x < 50));
			Assert.InRange(found[0], 49, 50);
			Assert.Equal(30, found[3]);
		}
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSFCircle(0, 40, ShapeFinder.TSFGradientType.SFF_Sobel));
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSFSegment(0, 0, 40, ShapeFinder.TSFGradientType.SFF_Sobel));
		ShapeFinder.ReleaseSF(ref circle);
	}

	[Fact]
	public void DerivedModelsSearchAsTheirSourceChanged()
	{
		ShapeFinder.SF sf = Draw.LModel();
		int n = ShapeFinder.GetSFFeatureNumber(sf);

		// The duplicate outlives its source.
		ShapeFinder.SF duplicate = ShapeFinder.CreateDuplicateSF(sf);
		Assert.Equal(new[] { 50, 50, 0, n }, Search(duplicate, Upright));

		ShapeFinder.SF moved = ShapeFinder.CreateTranslatedSF(sf, 10, -5);
		Assert.Equal(new[] { 40, 55, 0, n }, Search(moved, Upright));
		int l, t, r, b;
		ShapeFinder.GetSFFeatureWindow(moved, out l, out t, out r, out b);
		Assert.Equal(new[] { -15, -30, 35, 20 }, new[] { l, t, r, b });

		Image.IMG inverted = Draw.Image(100, 100, Draw.L(50, 50), 220, 40);
		Assert.InRange(Search(sf, inverted)[3], 1, n / 2);
		ShapeFinder.SF reversed = ShapeFinder.CreateContrastReversedSF(sf);
		Assert.Equal(new[] { 50, 50, 0, n }, Search(reversed, inverted));

		// A quarter turn, x' = -y, y' = x, of the model and of the image round (50, 50).
		ShapeFinder.SF turned = ShapeFinder.CreateTransformedSF(sf, new Image.TMatrix { A12 = -1, A21 = 1 });
		Func<double, double, bool> upright = Draw.L(50, 50);
		Assert.Equal(new[] { 50, 50, 0, n }, Search(turned, Draw.Image(100, 100, (x, y) => upright(y, 100 - x))));

		// Four turned copies, 0, 30, 60 and 90 degrees, one a class; the L turned by 60 is class 2.
		ShapeFinder.SF symmetric = ShapeFinder.CreateRSymmetricSF(sf, 0, 90, 4, 1);
		Assert.Equal(4, ShapeFinder.GetSFClassNumber(symmetric));
		Assert.Equal(4 * n, ShapeFinder.GetSFFeatureNumber(symmetric));
		Image.IMG sixty = Draw.Image(100, 100, Draw.L(50, 50, 60));
		int[] found = Search(symmetric, sixty);
		Assert.Equal(2, found[2]);
		Assert.InRange(found[0], 49, 51);
		Assert.InRange(found[1], 49, 51);
		ShapeFinder.SF selected = ShapeFinder.CreateSelectedSF(symmetric, 2);
		Assert.Equal(1, ShapeFinder.GetSFClassNumber(selected));
		Assert.Equal(found[3], Search(selected, sixty)[3]);
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSelectedSF(symmetric, 4));

		// Deleting the left half keeps the window and the features of x > 0.
		ShapeFinder.SF right = ShapeFinder.DeleteSFFeatures(sf, -25, -25, 0, 25);
		Assert.InRange(ShapeFinder.GetSFFeatureNumber(right), 1, n / 2);
		ShapeFinder.GetSFFeatureWindow(right, out l, out t, out r, out b);
		Assert.Equal(new[] { -25, -25, 25, 25 }, new[] { l, t, r, b });

		ShapeFinder.ReleaseSF(ref sf);
		Assert.Equal(new[] { 50, 50, 0, n }, Search(duplicate, Upright));
		foreach (ShapeFinder.SF s in new[] { duplicate, moved, reversed, turned, symmetric, selected, right })
		{
			ShapeFinder.SF h = s;
			ShapeFinder.ReleaseSF(ref h);
		}
	}

	[Fact]
	public void CombinedModels()
	{
		ShapeFinder.SF l = Draw.LModel();
		Func<double, double, bool> disc = (x, y) => (x - 30) * (x - 30) + (y - 30) * (y - 30) < 225;
		ShapeFinder.SF round = ShapeFinder.CreateSFFromImage(Draw.Image(60, 60, disc), 0, 30, 30, -25, -25, 25, 25, 40, ShapeFinder.TSFGradientType.SFF_Sobel);
		int nl = ShapeFinder.GetSFFeatureNumber(l), nr = ShapeFinder.GetSFFeatureNumber(round);

		ShapeFinder.SF merged = ShapeFinder.MergeSF(l, round);
		Assert.Equal(nl + nr, ShapeFinder.GetSFFeatureNumber(merged));
		Assert.Equal(1, ShapeFinder.GetSFClassNumber(merged));

		// Concatenated, each model keeps a class of its own, and the search tells which matched.
		using (SharedSF both = ShapeFinder.ConcatenateSharedSF(l, round))
		{
			Assert.Equal(2, ShapeFinder.GetSFClassNumber(both));
			Assert.Equal(new[] { 50, 50, 0, nl }, Search(both, Upright));
			Assert.Equal(new[] { 40, 60, 1, nr }, Search(both, Draw.Image(100, 100, (x, y) => disc(x - 10, y - 30))));
		}

		// A circle's window is its own size, not -25..25.
		ShapeFinder.SF circle = ShapeFinder.CreateSFCircle(10, 40, ShapeFinder.TSFGradientType.SFF_Sobel);
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.MergeSF(l, circle));
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.ConcatenateSF(l, circle));

		// The model as an image: its feature window, white where its features lie.
		using (SharedImg picture = ShapeFinder.GetSFSharedImage(0, l))
		{
			int w, h, planes;
			Assert.True(Image.GetImageSize(picture, out w, out h, out planes));
			Assert.Equal(new[] { 51, 51 }, new[] { w, h });
			Assert.Equal(nl, Array.FindAll(Image.GetImagePlane(picture, 0), v => v == 255).Length);
		}
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.GetSFImage(1, l));
		foreach (ShapeFinder.SF s in new[] { l, round, merged, circle })
		{
			ShapeFinder.SF h = s;
			ShapeFinder.ReleaseSF(ref h);
		}
	}

	[Fact]
	public void GradientHistogramOfVerticalEdges()
	{
		// Stripes 10 pixels wide: 4 edges pointing along +x (bin 0), 4 along -x (bin 128).
		Image.IMG stripes = Draw.Image(90, 40, (x, y) => (int)x / 10 % 2 == 0);
		int[] histogram = new int[256];
		foreach (ShapeFinder.TSFGradientType filter in new[] { (ShapeFinder.TSFGradientType)0, ShapeFinder.TSFGradientType.SFF_Roberts, (ShapeFinder.TSFGradientType)2, (ShapeFinder.TSFGradientType)3 })
		{
			Assert.True(ShapeFinder.SFGradHistogram(stripes, 0, 0, 0, 89, 39, filter, histogram));
			Assert.Equal(new[] { 50 * 256, 50 * 256 }, new[] { histogram[0], histogram[128] });
		}
		Assert.False(ShapeFinder.SFGradHistogram(stripes, 0, 0, 0, 89, 39, (ShapeFinder.TSFGradientType)4, histogram));
		Assert.Throws<ArgumentException>(() => ShapeFinder.SFGradHistogram(stripes, 0, 0, 0, 89, 39, ShapeFinder.TSFGradientType.SFF_Sobel, new int[255]));
	}

	[Fact]
	public void EdgeImageAndPyramid()
	{
		// A 20 x 20 square: the Sobel step of 180 on the ring around its border, 0 off it.
		Image.IMG square = Draw.Image(60, 60, (x, y) => x >= 20 && x < 40 && y >= 20 && y < 40);
		SharedImg edges;
		Assert.True(ShapeFinder.SF2.GetSF2EdgeImage(square, 0, out edges));
		byte[] e = Image.GetImagePlane(edges, 0);
		Assert.Equal(new byte[] { 0, 180, 180, 0, 0 }, new[] { e[30 * 60 + 18], e[30 * 60 + 19], e[30 * 60 + 20], e[30 * 60 + 21], e[30 * 60 + 30] });
		edges.Dispose();

		// Half the size; each pixel the 3x3 mean round every second one: 3 of ground, 6 of ink on the square's top row.
		Image.IMG half;
		Assert.True(ShapeFinder.SF2.PyramidFilter(square, out half));
		int w, h, planes;
		Image.GetImageSize(half, out w, out h, out planes);
		Assert.Equal(new[] { 30, 30, 1 }, new[] { w, h, planes });
		byte[] p = Image.GetImagePlane(half, 0);
		Assert.Equal(new byte[] { 220, 40, 100 }, new[] { p[0], p[15 * 30 + 15], p[10 * 30 + 15] });
		Assert.False(ShapeFinder.SF2.PyramidFilter(Draw.Image(1, 1, (x, y) => false), out half));
	}
}
