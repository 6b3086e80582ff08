using System;
using System.IO;
using Cvb;
using Xunit;

/// <summary>
/// The classic Shape Finder: train, search, keep and share models
/// </summary>
public class ShapeFinderTests
{
	// A dark 20 x 20 square at 20..39 in a 60 x 60 image.
	static readonly Image.IMG Square = Draw.Image(60, 60, (x, y) => x >= 20 && x < 40 && y >= 20 && y < 40);

	[Fact]
	public void TrainFromImageAndReadBack()
	{
		ShapeFinder.SF sf = ShapeFinder.CreateSFFromImage(Square, 0, 30, 30, -15, -15, 15, 15, 40, ShapeFinder.TSFGradientType.SFF_Sobel);
		// Sobel marks the ring of pixels whose 3x3 block straddles the border: 22^2 - 18^2.
		Assert.Equal(160, ShapeFinder.GetSFFeatureNumber(sf));
		Assert.Equal(1, ShapeFinder.GetSFClassNumber(sf));
		Assert.Equal(ShapeFinder.TSFGradientType.SFF_Sobel, ShapeFinder.GetSFGradienttype(sf));
		int l, t, r, b;
		Assert.True(ShapeFinder.GetSFFeatureWindow(sf, out l, out t, out r, out b));
		Assert.Equal(new[] { -15, -15, 15, 15 }, new[] { l, t, r, b });
		Assert.Equal(40, ShapeFinder.GetSFThreshold(sf));
		Assert.True(ShapeFinder.SetSFThreshold(sf, 70));
		Assert.Equal(70, ShapeFinder.GetSFThreshold(sf));
		Assert.True(ShapeFinder.SetSFAngularTolerance(sf, 5));
		Assert.Equal(5, ShapeFinder.GetSFAngularTolerance(sf));
		ShapeFinder.ReleaseSF(ref sf);

		// Roberts takes the 2x2 block, so the ring is one pixel thinner: 21^2 - 19^2.
		using (SharedSF roberts = ShapeFinder.CreateSharedSFFromImage(Square, 0, 30, 30, -15, -15, 15, 15, 40, ShapeFinder.TSFGradientType.SFF_Roberts))
		{
			Assert.Equal(80, ShapeFinder.GetSFFeatureNumber(roberts));
			Assert.Equal(ShapeFinder.TSFGradientType.SFF_Roberts, ShapeFinder.GetSFGradienttype(roberts));
		}
		// A window on plain ground, a threshold above every gradient and a missing plane give no model.
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSFFromImage(Square, 0, 5, 5, -3, -3, 3, 3, 40, ShapeFinder.TSFGradientType.SFF_Sobel));
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSFFromImage(Square, 0, 30, 30, -15, -15, 15, 15, 400, ShapeFinder.TSFGradientType.SFF_Sobel));
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.CreateSFFromImage(Square, 1, 30, 30, -15, -15, 15, 15, 40, ShapeFinder.TSFGradientType.SFF_Sobel));
	}

	[Fact]
	public void SearchFindsTheMovedShape()
	{
		ShapeFinder.SF sf = Draw.LModel();
		Image.IMG moved = Draw.Image(120, 100, Draw.L(70, 50));
		int x, y, cls, votes;
		Image.IMG accu;
		Assert.True(ShapeFinder.SFSearch(sf, moved, 0, 10, 6, 110, 95, 1, out x, out y, out cls, out votes, out accu));
		Assert.Equal(new[] { 70, 50, 0 }, new[] { x, y, cls });
		Assert.Equal(ShapeFinder.GetSFFeatureNumber(sf), votes);
		int w, h, planes;
		Assert.True(Image.GetImageSize(accu, out w, out h, out planes));
		Assert.Equal(new[] { 101, 90, 1 }, new[] { w, h, planes });
		Assert.Equal(255, Image.GetImagePlane(accu, 0)[(y - 6) * w + x - 10]);

		// With pitch 2 a cell covers 2 x 2 hot spots; the shared overload gives the same image.
		SharedImg shared;
		Assert.True(ShapeFinder.SFSearch(sf, moved, 0, 10, 6, 110, 95, 2, out x, out y, out cls, out votes, out shared));
		Assert.Equal(new[] { 70, 50 }, new[] { x, y });
		Assert.True(Image.GetImageSize(shared, out w, out h, out planes));
		Assert.Equal(new[] { 51, 45 }, new[] { w, h });
		shared.Dispose();

		// An area without a hot spot that gets a vote, and an empty area, find nothing.
		Assert.False(ShapeFinder.SFSearch(sf, Draw.Image(60, 60, (px, py) => false), 0, 0, 0, 59, 59, 1, out x, out y, out cls, out votes, out shared));
		Assert.Null(shared);
		Assert.False(ShapeFinder.SFSearch(sf, moved, 0, 50, 5, 10, 95, 1, out x, out y, out cls, out votes, out accu));
		ShapeFinder.ReleaseSF(ref sf);
	}

	[Fact]
	public void StoreAndLoadKeepTheModel()
	{
		ShapeFinder.SF sf = Draw.LModel();
		ShapeFinder.SetSFThreshold(sf, 55);
		ShapeFinder.SF2.SetSFComment(sf, "Prüfmodell ✓");
		string file = Draw.TempName("-modèle.sf");
		Assert.True(ShapeFinder.StoreSF(sf, file));

		ShapeFinder.SF loaded;
		Assert.True(ShapeFinder.LoadSF(out loaded, file));
		Assert.Equal(ShapeFinder.GetSFFeatureNumber(sf), ShapeFinder.GetSFFeatureNumber(loaded));
		Assert.Equal(55, ShapeFinder.GetSFThreshold(loaded));
		Assert.Equal("Prüfmodell ✓", ShapeFinder.SF2.GetSFComment(loaded));
		// The loaded features find the shape just as the stored ones do.
		int x, y, cls, votes;
		Image.IMG accu;
		Assert.True(ShapeFinder.SFSearch(loaded, Draw.Image(100, 100, Draw.L(40, 60)), 0, 0, 0, 99, 99, 1, out x, out y, out cls, out votes, out accu));
		Assert.Equal(new[] { 40, 60 }, new[] { x, y });
		ShapeFinder.ReleaseSF(ref loaded);
		ShapeFinder.ReleaseSF(ref sf);

		SharedSF shared;
		Assert.False(ShapeFinder.LoadSF(out shared, file + ".missing"));
		Assert.Null(shared);
		File.WriteAllText(file, "not a model");
		Assert.False(ShapeFinder.LoadSF(out loaded, file));
		Assert.Equal(IntPtr.Zero, (IntPtr)loaded);
		File.Delete(file);
	}

	[Fact]
	public void ShareAndReleaseCount()
	{
		ShapeFinder.SF sf = Draw.LModel();
		ShapeFinder.SF copy = new ShapeFinder.SF(sf);
		Assert.Equal(2, ShapeFinder.ShareSF(sf));
		Assert.Equal(1, ShapeFinder.ReleaseSF(ref copy));
		Assert.Equal(IntPtr.Zero, (IntPtr)copy);

		// A SharedSF made with sharing adds a reference and gives it back once, on Dispose.
		SharedSF shared = new SharedSF(sf);
		Assert.Equal(3, ShapeFinder.ShareSF(sf));
		shared.Dispose();
		shared.Dispose();
		Assert.Equal(IntPtr.Zero, shared.Handle);
		copy = new ShapeFinder.SF(sf);
		Assert.Equal(1, ShapeFinder.ReleaseSF(ref copy));
		copy = new ShapeFinder.SF(sf);
		Assert.Equal(0, ShapeFinder.ReleaseSF(ref sf));
		// Once freed, the handle is no model any more.
		Assert.Equal(0, ShapeFinder.GetSFFeatureNumber(copy));
	}
}
