using System;
using Cvb;
using Xunit;

/// <summary>
/// ShapeFinder2: models with symmetries, searched over angle and scale
/// </summary>
public class ShapeFinder2Tests
{
	static readonly Image.IMG Trained = Draw.Image(60, 60, Draw.L(30, 30));
	static readonly ShapeFinder.SF2.TSymmetryParams Range = new ShapeFinder.SF2.TSymmetryParams { A0 = -30, A1 = 30, R0 = 1, R1 = 1, ContrastMode = 1 };

	static ShapeFinder.SF Create(Image.PIXELLIST dontCare = null)
	{
		return ShapeFinder.SF2.CreateSF2(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, Range, dontCare);
	}

	static ShapeFinder.SF2.TSFSolution[] Solutions(Image.PIXELLIST results)
	{
		ShapeFinder.SF2.TSFSolution[] s = new ShapeFinder.SF2.TSFSolution[Image.PixelListCount(results)];
		for (int i = 0; i < s.Length; i++)
			s[i] = ShapeFinder.SF2.TSFSolution.FromDoubleArray(Image.GetPixel(results, i));
		return s;
	}

	[Fact]
	public void TrainAndReadBack()
	{
		ShapeFinder.SF sf = Create();
		int n = ShapeFinder.GetSFFeatureNumber(sf);
		ShapeFinder.SF2.TSymmetryParams sym;
		Assert.True(ShapeFinder.SF2.GetSF2Symmetries(sf, out sym));
		Assert.Equal(Range, sym);
		int l, t, r, b;
		Assert.True(ShapeFinder.SF2.GetSF2TrainingWindow(sf, out l, out t, out r, out b));
		Assert.Equal(new[] { 5, 5, 55, 55 }, new[] { l, t, r, b });
		SharedPixelList fine, coarse;
		int scale;
		Assert.True(ShapeFinder.SF2.GetSF2Features(sf, out fine, out coarse, out scale));
		Assert.Equal(8, scale);
		Assert.Equal(n, Image.PixelListCount(fine));
		// Divided by the coarse scale, neighbouring features fall together.
		Assert.InRange(Image.PixelListCount(coarse), 1, n / 4);
		Assert.Equal(1, ShapeFinder.SF2.GetSF2ASteps(sf));
		Assert.Equal(0.05, ShapeFinder.SF2.GetSF2RSteps(sf));

		// The steps are library-wide, copied into each model made after they change.
		ShapeFinder.SF2.ConfigSFASteps(2);
		ShapeFinder.SF2.ConfigSFRSteps(0.1);
		using (SharedSF later = ShapeFinder.SF2.CreateSharedSF2(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, Range, null))
		{
			Assert.Equal(2, ShapeFinder.SF2.GetSF2ASteps(later));
			Assert.Equal(0.1, ShapeFinder.SF2.GetSF2RSteps(later));
		}
		ShapeFinder.SF2.ConfigSFASteps(1);
		ShapeFinder.SF2.ConfigSFRSteps(0.05);
		Assert.Equal(1, ShapeFinder.SF2.GetSF2ASteps(sf));

		// A 12 x 12 don't-care square at the training window's corner covers the L's top left
		// corner: as one (F, x, y) entry, and as its 144 pixels marked 255.
		Image.PIXELLIST square = Image.CreatePixelList(3), pixels = Image.CreatePixelList(3);
		Image.AddPixel(square, 12, 0, 0);
		for (int y = 0; y < 12; y++)
			for (int x = 0; x < 12; x++)
				Image.AddPixel(pixels, x, y, 255);
		Image.AddPixel(pixels, 30, 5, 0);
		ShapeFinder.SF less = Create(square);
		int m = ShapeFinder.GetSFFeatureNumber(less);
		Assert.InRange(m, 1, n - 20);
		using (SharedSF ex = ShapeFinder.SF2.CreateSharedSF2Ex(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, 4, Range, pixels))
			Assert.Equal(m, ShapeFinder.GetSFFeatureNumber(ex));
		ShapeFinder.SF exex = ShapeFinder.SF2.CreateSF2ExEx(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, 5, Range, square, true, 3, 0.5);
		Assert.Equal(m, ShapeFinder.GetSFFeatureNumber(exex));
		Image.PIXELLIST f, c;
		Assert.True(ShapeFinder.SF2.GetSF2Features(exex, out f, out c, out scale));
		Assert.Equal(5, scale);
		// The shared form owns its reference: disposing it is the only release needed.
		using (SharedSF shared = ShapeFinder.SF2.CreateSharedSF2ExEx(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, 5, Range, square, true, 3, 0.5))
			Assert.Equal(m, ShapeFinder.GetSFFeatureNumber(shared));

		// MinFeatureNumber raises the threshold until no more features than that remain.
		ShapeFinder.SF few = ShapeFinder.SF2.CreateSF2(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 100, Range, null);
		Assert.InRange(ShapeFinder.GetSFFeatureNumber(few), 1, 100);
		Assert.True(ShapeFinder.GetSFThreshold(few) > 40);

		// Scale ranges that start at zero or run backwards give no model; a classic model has no
		// ShapeFinder2 features.
		ShapeFinder.SF2.TSymmetryParams bad = Range;
		bad.R0 = 0;
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.SF2.CreateSF2(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, bad, null));
		bad.R0 = 1.5;
		Assert.Equal(IntPtr.Zero, (IntPtr)ShapeFinder.SF2.CreateSF2(Trained, 0, 30, 30, 0, 1, -25, -25, 25, 25, 40, 0, bad, null));
		ShapeFinder.SF classic = Draw.LModel();
		Assert.False(ShapeFinder.SF2.GetSF2Features(classic, out fine, out coarse, out scale));
		Assert.Null(fine);
		foreach (ShapeFinder.SF s in new[] { sf, less, exex, few, classic })
		{
			ShapeFinder.SF h = s;
			ShapeFinder.ReleaseSF(ref h);
		}
	}

	[Fact]
	public void SearchFindsTheTurnedShape()
	{
		ShapeFinder.SF sf = Create();
		Image.IMG turned = Draw.Image(160, 160, Draw.L(90, 85, 25));
		Image.PIXELLIST results;
		Assert.True(ShapeFinder.SF2.SF2Search(sf, turned, 0, 0, 0, 159, 159, out results));
		ShapeFinder.SF2.TSFSolution found = Assert.Single(Solutions(results));
		Assert.InRange(found.X, 89, 91);
		Assert.InRange(found.Y, 84, 86);
		Assert.InRange(found.A, 24, 26);
		Assert.Equal(1, found.R);
		Assert.InRange(found.Z, 50, 100);

		// SF2SearchEx takes the angles from its limits: the L turned by 45 degrees lies outside
		// the model's range of -30..30, inside the limits 35..55.
		Image.IMG steep = Draw.Image(160, 160, Draw.L(80, 80, 45));
		ShapeFinder.SF2.TSymmetryParams limits = new ShapeFinder.SF2.TSymmetryParams { A0 = 35, A1 = 55, R0 = 1, R1 = 1 };
		Assert.True(ShapeFinder.SF2.SF2SearchEx(sf, steep, 0, 0, 0, 159, 159, limits, out results));
		Assert.InRange(Solutions(results)[0].A, 44, 46);
		Assert.True(ShapeFinder.SF2.SF2Search(sf, steep, 0, 0, 0, 159, 159, out results));
		Assert.All(Solutions(results), s => Assert.InRange(s.A, -30, 30));

		// Two copies give two solutions, best first, as many as MaxNumSolutions allows.
		Func<double, double, bool> a = Draw.L(50, 60, -10), b = Draw.L(150, 60, 20);
		Image.IMG two = Draw.Image(200, 120, (x, y) => a(x, y) || b(x, y));
		SharedPixelList shared;
		Assert.True(ShapeFinder.SF2.SF2Search(sf, two, 0, 0, 0, 199, 119, out shared));
		ShapeFinder.SF2.TSFSolution[] both = Solutions(shared);
		Assert.Equal(2, both.Length);
		Assert.True(both[0].Z >= both[1].Z);
		Array.Sort(both, (p, q) => p.X.CompareTo(q.X));
		Assert.InRange(both[0].A, -11, -9);
		Assert.InRange(both[1].A, 19, 21);
		shared.Dispose();

		ShapeFinder.SF2.TSearchAllParams pars;
		Assert.True(ShapeFinder.SF2.GetSF2SearchAllPars(sf, out pars));
		Assert.Equal(ShapeFinder.SF2.TSearchAllParams.Default, pars);
		pars.MaxNumSolutions = 1;
		Assert.True(ShapeFinder.SF2.SetSF2SearchAllPars(sf, pars));
		ShapeFinder.SF2.TSearchAllParams back;
		ShapeFinder.SF2.GetSF2SearchAllPars(sf, out back);
		Assert.Equal(pars, back);
		Assert.True(ShapeFinder.SF2.SF2Search(sf, two, 0, 0, 0, 199, 119, out results));
		Assert.Single(Solutions(results));

		// A model trained on the turned shape with MAlpha 25 holds it upright.
		ShapeFinder.SF fromTurned = ShapeFinder.SF2.CreateSF2(turned, 0, 90, 85, 25, 1, -32, -32, 32, 32, 40, 0, Range, null);
		Assert.True(ShapeFinder.SF2.SF2Search(fromTurned, Draw.Image(100, 100, Draw.L(50, 50)), 0, 0, 0, 99, 99, out results));
		Assert.InRange(Solutions(results)[0].A, -1, 1);

		// A solution is five values, no fewer; a classic model can't be searched this way.
		Assert.Throws<ArgumentException>(() => ShapeFinder.SF2.TSFSolution.FromDoubleArray(new double[4]));
		ShapeFinder.SF classic = Draw.LModel();
		Assert.False(ShapeFinder.SF2.SF2Search(classic, turned, 0, 0, 0, 159, 159, out shared));
		Assert.Null(shared);
		foreach (ShapeFinder.SF s in new[] { sf, fromTurned, classic })
		{
			ShapeFinder.SF h = s;
			ShapeFinder.ReleaseSF(ref h);
		}
	}
}
