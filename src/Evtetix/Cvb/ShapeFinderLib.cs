///////////////////////////////////////////////////////////////////////////
//	File: ShapeFinderLib.cs				
///////////////////////////////////////////////////////////////////////////
using System;
using System.Security;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace Evtetix.Cvb {
	/// <summary>
	/// Declares P/Invoke bindings into one native library. Every member is extern, so the class
	/// keeps no state, and each call goes straight to the export of the same name unless an
	/// EntryPoint overrides it. Native objects cross the boundary only as IntPtr handles, and the
	/// class itself frees none of them.
	/// </summary>
	internal static class ShapeFinderLib {
		/// <summary>
		/// Every DllImport in the class names this library. The runtime resolves the actual file by
		/// its platform rules for native library names, so editing this one value redirects all the
		/// bindings together.
		/// </summary>
		public const string SFLIB = "SF";

		/// <summary>
		/// CharSet.Unicode marshals fileName as UTF-16, which matches the wide W export named in
		/// EntryPoint. The handle comes back through the out parameter. The bool return is the only
		/// success signal this declaration gives.
		/// </summary>
		[DllImport (SFLIB, EntryPoint="LoadSFW", CharSet=CharSet.Unicode )]
		public static extern bool LoadSF(out IntPtr sf, string fileName);

		/// <summary>
		/// Uses the same wide-character binding as LoadSF, so file names with non-ASCII characters
		/// reach the native side unchanged.
		/// </summary>
		[DllImport (SFLIB, EntryPoint="StoreSFW", CharSet=CharSet.Unicode )]
		public static extern bool StoreSF(IntPtr sf, string FileName);

		/// <summary>
		/// The handle is passed by ref, so the native side can overwrite the caller's variable. The
		/// int result is returned to the caller without interpretation.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern int ReleaseSF(ref IntPtr sf);

		/// <summary>
		/// Unlike ReleaseSF, this passes the handle by value, so the caller's variable cannot be
		/// changed by the call.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern int ShareSF(IntPtr sf);

		/// <summary>
		/// Only ints and IntPtrs cross here, so they are marshalled directly with no conversion.
		/// The returned IntPtr is the only outcome the declaration exposes.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern IntPtr CreateSFFromImage (IntPtr image, int index,	int mx, int my, int fwl, int fwt, int fwr, int fwb,	int threshold, int gradientType);

		/// <summary>
		/// TMatrix is passed by value as a struct. Its managed field layout must match what the
		/// native export reads, or the transform values arrive misaligned.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern IntPtr CreateTransformedSF (IntPtr sf, global::Cvb.Image.TMatrix m);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateRSymmetricSF(IntPtr sf, double alpha0, double alpha1, int numAccus, int numPerAccu);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateDuplicateSF (IntPtr sf);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateTranslatedSF (IntPtr sf, int dX, int dY);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateContrastReversedSF (IntPtr sf);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateSelectedSF (IntPtr sf, int number);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateSFCircle(double r, int threshold, int gradientType);

		[DllImport (SFLIB)]
		public static extern IntPtr CreateSFSegment(double alpha, int length, int threshold, int gradientType);

		[DllImport (SFLIB)]
		public static extern IntPtr DeleteSFFeatures(IntPtr sf, int left,int top,int right,int bottom);
		
		[DllImport (SFLIB)]
		public static extern IntPtr MergeSF (IntPtr sf1, IntPtr sf2);

		[DllImport (SFLIB)]
		public static extern IntPtr ConcatenateSF (IntPtr sf1, IntPtr sf2);

		/// <summary>
		/// The search window is passed as separate left, top, right and bottom ints. The results
		/// come back through five out parameters, and outImage carries a native handle rather than
		/// managed data.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern bool SFSearch (IntPtr sf, IntPtr image, int index, int left,		int top, int right, int bottom, int pitch, out int x, out int y,		out int classIndex, out int featValue, out IntPtr outImage);

		[DllImport (SFLIB)]
		public static extern IntPtr GetSFImage(int classID, IntPtr sf);
		
		[DllImport (SFLIB)]
		public static extern int GetSFThreshold(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern bool SetSFThreshold(IntPtr sf, int threshold);

		[DllImport (SFLIB)]
		public static extern int GetSFAngularTolerance(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern bool SetSFAngularTolerance(IntPtr sf, int AngularTolerance);

		[DllImport (SFLIB)]
		public static extern int GetSFFeatureNumber(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern int GetSFClassNumber(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern bool GetSFFeatureWindow(IntPtr sf, out int fwl, out int fwt,	out int fwr, out int fwb);

		[DllImport (SFLIB)]
		public static extern int GetSFGradienttype(IntPtr sf);

		/// <remarks>
		///	filterType: 0=sobel5x5, 1=rcf3x3, 2=sobel3x3, 3=prewitt3x3
		///	The results in the array histogram is 8.8 bit fix point. (8bit integer and 8bit fraction)
		/// </remarks>
		[DllImport (SFLIB)]
		public static extern bool SFGradHistogram(IntPtr imageIn, int index, int left,		int top, int right, int bottom, int filterType, [MarshalAs (UnmanagedType.LPArray, SizeConst=256)] int [] histogram);

		/// <summary>
		/// The symmetry struct is filled through an out parameter. Its layout therefore has to
		/// agree with the native definition, just as with TMatrix.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern bool GetSF2Symmetries(IntPtr sf, out global::Cvb.ShapeFinder.SF2.TSymmetryParams symParams);

		/// <summary>
		/// The struct is passed by value, so the native side gets a copy, and later edits to the
		/// managed struct do not reach the handle without another call.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern bool SetSF2SearchAllPars(IntPtr sf, global::Cvb.ShapeFinder.SF2.TSearchAllParams searchParams);

		[DllImport (SFLIB)]
		public static extern bool GetSF2SearchAllPars(IntPtr sf, out global::Cvb.ShapeFinder.SF2.TSearchAllParams searchAllParams);

		/// <remarks>
		///	DontCareList:Liste mit 3 Wörter 
		///	F1,x,y,F2,x.y,F3,x,y,....,Fn,x,y
		///	F...don't care fläche, x,y linke obere ecke. (x,y sind koordinaten bezogen auf das trainingsfenster)
		/// </remarks>
		[DllImport (SFLIB)]
		public static extern IntPtr CreateSF2(IntPtr img, int Index, int MX, int MY,			double MAlpha, double MScale, int FWL, int FWT,	int FWR, int FWB, int Threshold, int MinFeatureNumber,	 global::Cvb.ShapeFinder.SF2.TSymmetryParams SParams, IntPtr DontCareList);

		/// <remarks>
		///	DontCarePixelList:normal pixelliste, 255...besetzt, 0...frei
		/// </remarks>
		[DllImport (SFLIB)]
		public static extern IntPtr CreateSF2Ex(IntPtr img, int Index, int MX, int MY,			double MAlpha, double MScale, int FWL, int FWT,	int FWR, int FWB, int Threshold, int MinFeatureNumber, int MaxCoarseScale,			 global::Cvb.ShapeFinder.SF2.TSymmetryParams SParams, IntPtr DontCarePixelList);

		/// <summary>
		/// The results arrive as a raw pointer in resultsPixelList. The marshaller does not convert
		/// or release the memory behind it.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern bool SF2Search(IntPtr sf, IntPtr img, int Index, int Left,			int Top, int Right, int Bottom,	out IntPtr resultsPixelList);

		[DllImport (SFLIB)]
		public static extern bool SF2SearchEx(IntPtr sf, IntPtr img, int Index, int Left,		int Top, int Right, int Bottom, global::Cvb.ShapeFinder.SF2.TSymmetryParams Limits, out IntPtr results);

		/// <summary>
		/// Two pixel-list pointers and coarseScale are returned together through out parameters in
		/// a single call.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern bool GetSF2Features(IntPtr sf, out IntPtr fineFeaturesPixelList, out IntPtr coarseFeaturesPixelList, out int coarseScale);

		[DllImport (SFLIB)]
		public static extern bool GetSF2TrainingWindow(IntPtr sf, out int TWL, out int TWT, out int TWR,		out int TWB);

		[DllImport (SFLIB)]
		public static extern bool GetSF2EdgeImage(IntPtr img, int Index, out IntPtr ImgOut);

		/// <summary>
		/// Bound to the wide entry point, as LoadSF is.
		/// </summary>
		[DllImport (SFLIB, EntryPoint="SetSFCommentW", CharSet=CharSet.Unicode)]
		public static extern void SetSFComment(IntPtr sf,string comment);

		/// <summary>
		/// The return type is IntPtr rather than string, so the runtime neither copies nor frees
		/// the native text. Reading it as UTF-16, for example with Marshal.PtrToStringUni, matches
		/// the wide export bound here.
		/// </summary>
		[DllImport (SFLIB, EntryPoint="GetSFCommentW", CharSet=CharSet.Unicode)]
		public static extern IntPtr GetSFComment(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern bool PyramidFilter(IntPtr img, out IntPtr imgOut);

		/// <summary>
		/// Neither this nor ConfigSFRSteps takes a handle, so whatever they set is not tied to any
		/// single sf object.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern void ConfigSFASteps(double Asteps);

		[DllImport (SFLIB)]
		public static extern void ConfigSFRSteps(double Rsteps);

		/// <summary>
		/// Reads a per-handle value, in contrast to the handle-free ConfigSFASteps setter.
		/// </summary>
		[DllImport (SFLIB)]
		public static extern double GetSF2ASteps(IntPtr sf);

		[DllImport (SFLIB)]
		public static extern double GetSF2RSteps(IntPtr sf);

		/// <remarks>
		///	DontCareList:Liste mit 3 Wörter 
		///	F1,x,y,F2,x.y,F3,x,y,....,Fn,x,y
		///	F...don't care fläche, x,y linke obere ecke. (x,y sind koordinaten bezogen auf das trainingsfenster)
		/// </remarks>
		[DllImport (SFLIB)]
		public static extern IntPtr CreateSF2ExEx(IntPtr img, int Index, int MX, int MY,			double MAlpha, double MScale, int FWL, int FWT,	int FWR, int FWB, int Threshold, int MinFeatureNumber, int MaxCoarseScale,			global::Cvb.ShapeFinder.SF2.TSymmetryParams SParams, IntPtr DontCareList, bool GradientMode, int ProfileSize, double Delta);

	}
}
