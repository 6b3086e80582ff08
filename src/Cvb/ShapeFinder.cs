using System;
using System.Runtime.InteropServices;
using Evtetix.Cvb;

namespace Cvb
{
	/// <summary>
	/// Shape Finder functions
	/// </summary>
	public class ShapeFinder
	{
		/// <summary>
		/// Gradient operator (edge filter) for feature extraction
		/// </summary>
		public enum TSFGradientType
		{
			/// <summary> Roberts cross gradient </summary> 
			SFF_Roberts = 0,
			/// <summary> Sobel gradient </summary>
			SFF_Sobel = 1
		}
		/// <summary>
		/// Handle to a Shape Finder object
		/// </summary>
		public class SF
		{
			/// <summary>
			/// Plain, non-counting wrapper around a native handle. Copying an SF or casting to and
			/// from numbers copies only the handle value and never touches the native reference
			/// count, so whoever created the handle must still call ReleaseSF exactly once for it.
			/// </summary>
			internal IntPtr _handle;
			/// <summary>
			/// Construct from Int
			/// </summary>
			public SF(int handle) { _handle = new IntPtr(handle); }
			/// <summary>
			/// Construct from Long
			/// </summary>
			public SF(long handle) { _handle = new IntPtr(handle); }
			/// <summary>
			/// Construct from IntPtr
			/// </summary>
			public SF(IntPtr handle) { _handle = handle; }
			/// <summary>
			/// Construct from SF
			/// </summary>
			public SF(SF handle) { _handle = handle.ToIntPtr(); }
			/// <summary>
			/// Cast Int to SF
			/// </summary>
			public static implicit operator SF(int handle) { return new SF(handle); }
			/// <summary>
			/// Cast Long to SF
			/// </summary>
			public static implicit operator SF(long handle) { return new SF(handle); }
			/// <summary>
			/// Cast IntPtr to SF
			/// </summary>
			public static implicit operator SF(IntPtr handle) { return new SF(handle); }

			/// <summary>
			/// Cast SF to int
			/// </summary>
			public static implicit operator int(SF obj) { return (obj == null) ? 0 : obj._handle.ToInt32(); }
			/// <summary>
			/// Cast SF to long
			/// </summary>
			public static implicit operator long(SF obj) { return (obj == null) ? 0L : obj._handle.ToInt64(); }
			/// <summary>
			/// Cast SF to IntPtr
			/// </summary>
			public static implicit operator IntPtr(SF obj) { return (obj == null) ? IntPtr.Zero : obj._handle; }
			/// <summary>
			/// Convert SF to int
			/// </summary>
			public int ToInt32() { return _handle.ToInt32(); }
			/// <summary>
			/// Convert SF to long
			/// </summary>
			public long ToInt64() { return _handle.ToInt64(); }
			/// <summary>
			/// Convert SF to IntPtr
			/// </summary>
			public IntPtr ToIntPtr() { return _handle; }
			/// <summary>
			/// Convert SF into a string
			/// </summary>
			public override string ToString()
			{
				// Gives the numeric handle value, so two SF objects that wrap the same native
				// container print the same text.
				return _handle.ToString();
			}
		}

		/// <summary>
		/// SF2-specific functions
		/// </summary>
		public static class SF2
		{
			/// <summary>
			/// Structure for transfer of search parameters
			/// </summary>
			public struct TSearchAllParams
			{
				/// <summary>
				/// Search resolution for X/Y coordinates
				///	(both in raw gradient and coarse gradient search) in pixel
				/// </summary>
				public int LocXY;
				/// <summary>
				///search resolution for angle in degree
				/// </summary>
				public int LocA;
				/// <summary>
				/// search resolution for radius in pixel
				/// </summary>
				public int LocR;
				/// <summary>
				/// maximum number of solutions to be found
				/// </summary>
				public int MaxNumSolutions;
				/// <summary>
				/// search resolution threshold relative to maximum peak height in %
				/// </summary>
				public int RelativeThreshold;
				/// <summary>
				/// Minimal peak height accepted as solution, in %
				/// </summary>
				public int MinimalThreshold;
				/// <summary>
				/// used search algorithm 
				/// 0 = geometric, 1 = quadratically, 2 = pattern recognition, 3 = fast
				/// </summary>
				public int Precision;

				/// <summary>
				/// Constructor
				/// </summary>
				public TSearchAllParams(
					int LocXY,
					int LocA,
					int LocR,
					int MaxNumSolutions,
					int RelativeThreshold,
					int MinimalThreshold,
					int Precision)
				{
					this.LocXY = LocXY;
					this.LocA = LocA;
					this.LocR = LocR;
					this.MaxNumSolutions = MaxNumSolutions;
					this.RelativeThreshold = RelativeThreshold;
					this.MinimalThreshold = MinimalThreshold;
					this.Precision = Precision;
				}

				/// <summary>
				/// Default search parameters
				/// </summary>
				public static TSearchAllParams Default
				{
					get
					{
						// The values map in field order: LocXY 10 pixels, LocA and LocR
						// int.MaxValue, at most 100 solutions, RelativeThreshold 78 %,
						// MinimalThreshold 10 %, and Precision 2, which the field comment lists as
						// pattern recognition.
						return new TSearchAllParams(10, int.MaxValue, int.MaxValue, 100, 78, 10, 2);
					}
				}
			};
			/// <summary>
			/// Structure for transfer of solutions
			/// </summary>
			public struct TSFSolution
			{
				/// <summary>
				/// x position of solution in pixel with subpixel precision
				/// </summary>
				public double X;
				/// <summary>
				///  y position of solution in pixel with subpixel precision
				/// </summary>
				public double Y;
				/// <summary>
				///   peak height referred to maximum possible peak height in %
				/// </summary>
				public double Z;
				/// <summary>
				/// Angle in degree
				/// </summary>
				public double A;
				/// <summary>
				/// radius in pixel
				/// </summary>
				public double R;

				/// <summary>
				/// Constructor
				/// </summary>
				public TSFSolution(
					double X,
					double Y,
					double Z,
					double A,
					double R)
				{
					this.X = X;
					this.Y = Y;
					this.Z = Z;
					this.A = A;
					this.R = R;
				}

				/// <summary>
				/// Convert solution data into double array
				/// </summary>
				public double[] ToDoubleArray()
				{
					// The element order X, Y, Z, A, R must match FromDoubleArray so that a round
					// trip returns the same solution.
					double[] dArray = new double[5];
					dArray[0] = this.X;
					dArray[1] = this.Y;
					dArray[2] = this.Z;
					dArray[3] = this.A;
					dArray[4] = this.R;
					return dArray;
				}

				/// <summary>
				///  Convert double array into solution data
				/// </summary>
				public static TSFSolution FromDoubleArray(double[] dArray)
				{
					// A null array and any length other than exactly 5 are rejected, longer arrays
					// included, so indices 0 to 4 below are always in range.
					if (dArray == null || dArray.Length != 5)
					throw new ArgumentException("Size of dArray doesn't fit", "dArray");

					return new TSFSolution(
						dArray[0],
						dArray[1],
						dArray[2],
						dArray[3],
						dArray[4]);
				}
			};

			/// <summary>
			/// Structure for transfer of symmetry parameters
			/// </summary>
			public struct TSymmetryParams
			{
				/// <summary>
				/// START angle in degree (-90 <= alpha0 <= +90)
				/// </summary>
				public double A0;
				/// <summary>
				/// END angle in degree (START < END < START+JOB+360)
				/// </summary>
				public double A1;
				/// <summary>
				/// START radial scaling factor
				/// </summary>
				public double R0;
				/// <summary>
				/// END radial scaling factor
				/// </summary>
				public double R1;
				/// <summary>
				/// Mode for radial scaling contrast correction (0, 1, OR  2)
				/// </summary>
				public int ContrastMode; 
			};
			/// <summary>
			/// Read the symmetry parameters of a Shape Finder 2
			/// </summary>
			public static bool GetSF2Symmetries(SF sf, out TSymmetryParams SymmetryParams)
			{
				return ShapeFinderLib.GetSF2Symmetries(sf, out SymmetryParams);
			}
			/// <summary>
			/// Set the parameters used in SF2Search
			/// </summary>
			public static bool SetSF2SearchAllPars(SF sf, TSearchAllParams SearchAllParams)
			{
				return ShapeFinderLib.SetSF2SearchAllPars(sf, SearchAllParams);
			}
			/// <summary>
			/// Read the parameters used in SF2Search
			/// </summary>
			public static bool GetSF2SearchAllPars(SF sf, out TSearchAllParams SearchAllParams)
			{
				return ShapeFinderLib.GetSF2SearchAllPars(sf, out SearchAllParams);
			}
			/// <summary>
			/// Create Shape Finder 2
			/// </summary>
			public static SF CreateSF2(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,				
				int MinFeatureNumber,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList
				)
			{
				// The returned SF owns one native reference that is not counted by this wrapper,
				// so the caller must release it with ReleaseSF.
				return ShapeFinderLib.CreateSF2(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,					
					MinFeatureNumber,
					SParams,
					(Image.OBJ)DontCareList);
			}

			/// <summary>
			/// Create Shape Finder 2
			/// </summary>
			public static SharedSF CreateSharedSF2(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,
				int MinFeatureNumber,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList
				)
			{
				// false hands the reference that CreateSF2 just produced over to the SharedSF, so
				// disposing the wrapper is the only release needed. A zero handle from a failed
				// create is wrapped as it is.
				return new SharedSF(ShapeFinderLib.CreateSF2(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,
					MinFeatureNumber,
					SParams,
					(Image.OBJ)DontCareList),
					false);
			}

			/// <summary>
			///  Create Shape Finder 2 with advanced parameters
			/// </summary>
			public static SF CreateSF2Ex(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,
				int MinFeatureNumber,
				int MaxCoarseScale,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList
				)
			{
				return ShapeFinderLib.CreateSF2Ex(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,
					MinFeatureNumber,
					MaxCoarseScale,
					SParams,
					(Image.OBJ)DontCareList);
			}

			/// <summary>
			///  Create Shape Finder 2 with advanced parameters
			/// </summary>
			public static SharedSF CreateSharedSF2Ex(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,
				int MinFeatureNumber,
				int MaxCoarseScale,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList
				)
			{
				// Same ownership rule as CreateSharedSF2: the new reference is adopted, not shared
				// a second time.
				return new SharedSF(ShapeFinderLib.CreateSF2Ex(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,
					MinFeatureNumber,
					MaxCoarseScale,
					SParams,
					(Image.OBJ)DontCareList),
					false);
			}

			/// <summary>
			/// Search the pattern in SF using the given image.
			/// </summary>
			public static bool SF2Search(
				SF sf,
				Image.IMG img,
				int Index,
				int Left,
				int Top,
				int Right,
				int Bottom,
				out Image.PIXELLIST results
				)
			{
				// The native call assigns ptr on every return path. The plain overload wraps it
				// even when ret is false, so check ret before using results.
				IntPtr ptr;
				bool ret = ShapeFinderLib.SF2Search(
					sf,
					(Image.OBJ)img,
					Index,
					Left,
					Top,
					Right,
					Bottom,
					out ptr);
				results = (Image.PIXELLIST)ptr;
				return ret;
			}

			/// <summary>
			/// Search the pattern in SF using the given image.
			/// </summary>
			public static bool SF2Search(
				SF sf,
				Image.IMG img,
				int Index,
				int Left,
				int Top,
				int Right,
				int Bottom,
				out SharedPixelList results
				)
			{
				IntPtr ptr;
				bool ret = ShapeFinderLib.SF2Search(
					sf,
					(Image.OBJ)img,
					Index,
					Left,
					Top,
					Right,
					Bottom,
					out ptr);
				// On failure no SharedPixelList is built, so a failed search never yields a
				// counted wrapper around a handle the native side did not hand out.
				if (ret)
					results = new SharedPixelList(ptr, false);
				else
					results = null;
				return ret;
			}

			/// <summary>
			/// Find the next matching position of a pattern in an image.
			/// </summary>
			public static bool SF2SearchEx(
				SF sf,
				Image.IMG img,
				int Index,
				int Left,
				int Top,
				int Right,
				int Bottom,
				TSymmetryParams Limits,
				out Image.PIXELLIST results)
			{
				IntPtr ptr;
				bool ret = ShapeFinderLib.SF2SearchEx(
					sf,
					(Image.OBJ)img,
					Index,
					Left,
					Top,
					Right,
					Bottom,
					Limits,
					out ptr);
				results = (Image.PIXELLIST)ptr;
				return ret;
			}

			/// <summary>
			/// Find the next matching position of a pattern in an image.
			/// </summary>
			public static bool SF2SearchEx(
				SF sf,
				Image.IMG img,
				int Index,
				int Left,
				int Top,
				int Right,
				int Bottom,
				TSymmetryParams Limits,
				out SharedPixelList results)
			{
				IntPtr ptr;
				bool ret = ShapeFinderLib.SF2SearchEx(
					sf,
					(Image.OBJ)img,
					Index,
					Left,
					Top,
					Right,
					Bottom,
					Limits,
					out ptr);
				// Failure leaves results null rather than a wrapper, which matches the SF2Search
				// overload.
				if (ret)
					results = new SharedPixelList(ptr, false);
				else
					results = null;
				return ret;
			}
			/// <summary>
			/// Get the features of a shape finder SF
			/// </summary>
			public static bool GetSF2Features(SF sf, out Image.PIXELLIST FineFeatures, out Image.PIXELLIST CoarseFeatures, out int CoarseScale)
			{
				IntPtr p1, p2;
				// Both lists are wrapped whatever the return value is, so CoarseScale and both
				// lists are meaningful only when ret is true.
				bool ret = ShapeFinderLib.GetSF2Features(sf, out p1, out p2, out CoarseScale);
				FineFeatures = (Image.PIXELLIST)p1;
				CoarseFeatures = (Image.PIXELLIST)p2;
				return ret;
			}
			/// <summary>
			/// Get the features of a shape finder SF
			/// </summary>
			public static bool GetSF2Features(SF sf, out SharedPixelList FineFeatures, out SharedPixelList CoarseFeatures, out int CoarseScale)
			{
				IntPtr p1, p2;
				bool ret = ShapeFinderLib.GetSF2Features(sf, out p1, out p2, out CoarseScale);
				// The two lists are either both wrapped or both null, never one of each.
				if (ret)
				{
					FineFeatures = new SharedPixelList(p1, false);
					CoarseFeatures = new SharedPixelList(p2, false);
				}
				else
				{
					FineFeatures = null;
					CoarseFeatures = null;
				}
				return ret;
			}
			/// <summary>
			/// Get the training window from an existing shape finder
			/// </summary>
			public static bool GetSF2TrainingWindow(SF sf, out int TWL, out int TWT, out int TWR, out int TWB)
			{
				return ShapeFinderLib.GetSF2TrainingWindow(sf, out TWL, out TWT, out TWR, out TWB);
			}
			/// <summary>
			/// Calculate gradient image for visualization
			/// </summary>
			public static bool GetSF2EdgeImage(Image.IMG img, int Index, out Image.IMG ImgOut)
			{
				IntPtr outPtr;
				bool ret = ShapeFinderLib.GetSF2EdgeImage((Image.OBJ)img, Index, out outPtr);
				// Wrapped regardless of ret, so the image is only usable when the call succeeded.
				ImgOut = (Image.IMG)outPtr;
				return ret;
			}
			/// <summary>
			/// Calculate gradient image for visualization
			/// </summary>
			public static bool GetSF2EdgeImage(Image.IMG img, int Index, out SharedImg ImgOut)
			{
				IntPtr outPtr;
				bool ret = ShapeFinderLib.GetSF2EdgeImage((Image.OBJ)img, Index, out outPtr);
				// Only a successful call produces a SharedImg that will release outPtr when
				// disposed.
				if (ret)
					ImgOut = new SharedImg(outPtr, false);
				else
					ImgOut = null;
				return ret;
			}
			/// <summary>
			/// Set comment in shape finder container
			/// </summary>
			public static void SetSFComment(SF sf, string comment)
			{
				ShapeFinderLib.SetSFComment(sf, comment);
			}
			/// <summary>
			/// Get comment from shape finder container
			/// </summary>
			public static string GetSFComment(SF sf)
			{
				// The native comment is read as a zero-terminated UTF-16 string. A zero pointer
				// comes back as null rather than an empty string.
				return Marshal.PtrToStringUni(ShapeFinderLib.GetSFComment(sf));
			}

			/// <summary>
			///  Apply 3x3 average filter 
			/// </summary>
			public static bool PyramidFilter(Image.IMG img, out Image.IMG imgOut)
			{
				IntPtr outPtr;
				bool ret = ShapeFinderLib.PyramidFilter((Image.OBJ)img, out outPtr);
				// Wrapped regardless of ret; check the return value first.
				imgOut = (Image.IMG)outPtr;
				return ret;
			}
			/// <summary>
			///  Apply 3x3 average filter 
			/// </summary>
			public static bool PyramidFilter(Image.IMG img, out SharedImg imgOut)
			{
				IntPtr outPtr;
				bool ret = ShapeFinderLib.PyramidFilter((Image.OBJ)img, out outPtr);
				if (ret)
					imgOut = new SharedImg(outPtr, false);
				else
					imgOut = null;
				return ret;
			}
			/// <summary>
			/// Sets the angle step for the gradient search (set with SF2Search)
			/// </summary>
			public static void ConfigSFASteps(double Asteps)
			{
				// This takes no SF handle, so the step it sets is not bound to any particular
				// model passed to this wrapper.
				ShapeFinderLib.ConfigSFASteps(Asteps);
			}
			/// <summary>
			/// Sets the radius step for the gradient search (set with SF2Search)
			/// </summary>
			public static void ConfigSFRSteps(double Rsteps)
			{
				// Like ConfigSFASteps, this is not tied to an SF handle given here.
				ShapeFinderLib.ConfigSFRSteps(Rsteps);
			}
			/// <summary>
			/// Returns the angle step of the gradient search (set with SF2Search)
			/// </summary>
			public static double GetSF2ASteps(SF sf)
			{
				return ShapeFinderLib.GetSF2ASteps(sf);
			}
			/// <summary>
			/// Returns the radius step of the gradient search (set with SF2Search)
			/// </summary>
			public static double GetSF2RSteps(SF sf)
			{
				return ShapeFinderLib.GetSF2RSteps(sf);
			}

			/// <summary>
			/// Create Shape Finder 2 with advanced parameters
			/// </summary>
			/// <remarks>
			/// New in version 3.7: Computes a Shape Finder. The pattern is defined by a block 
			/// of type IMG (image). The parameter MX and MY denotes the position of 
			/// the pattern's hot spot. MAlpha denominates the angle between the pattern's 
			/// orientation and the x axis in degrees. MScale is a scaling factor applied to 
			/// the pattern in order to analyze whether smaller or larger shapes exist in the 
			/// given image. The model is extracted inside the feature window, given by the 
			/// lower left and upper right coordinates of the feature window in FWL, FWB and FWR, FWT. 
			/// This means that only those pixels inside this window are considered in 
			/// succeeding searches. The expert parameter Threshold is used to configure 
			/// the shape finder's internal feature vector generation. Any gradient value 
			/// below the threshold is considered zero. If the parameter MinFeatureNumber is 
			/// set, the threshold will be increased automatically, until the number of features 
			/// is below that limit. The advanced parameter MaxCoarseScale controls the 
			/// speed/accuracy tradeoff of the highly optimized internal search algorithm 
			/// used in SF2Search; the default value is 8, which is ok for most cases. When 
			/// working with small images i.e. less than 200x200 pixels, you may try to decrease 
			/// the value. Do not fall below 4! When working with large images, you may try 
			/// to increase the value well above 8. 
			/// </remarks>
			public static SF CreateSF2ExEx(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,
				int MinFeatureNumber,
				int MaxCoarseScale,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList,
				bool GradientMode,
				int ProfileSize,
				double Delta
				)
			{
				return ShapeFinderLib.CreateSF2ExEx(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,
					MinFeatureNumber,
					MaxCoarseScale,
					SParams,
					(Image.OBJ)DontCareList,
					GradientMode,
					ProfileSize,
					Delta
					);
			}

			/// <summary>
			/// Create Shape Finder 2 with advanced parameters
			/// </summary>
			public static SharedSF CreateSharedSF2ExEx(
				Image.IMG img,
				int Index,
				int MX,
				int MY,
				double MAlpha,
				double MScale,
				int FWL,
				int FWT,
				int FWR,
				int FWB,
				int Threshold,
				int MinFeatureNumber,
				int MaxCoarseScale,
				TSymmetryParams SParams,
				Image.PIXELLIST DontCareList,
				bool GradientMode,
				int ProfileSize,
				double Delta
				)
			{
				return new SharedSF(ShapeFinderLib.CreateSF2ExEx(
					(Image.OBJ)img,
					Index,
					MX,
					MY,
					MAlpha,
					MScale,
					FWL,
					FWT,
					FWR,
					FWB,
					Threshold,
					MinFeatureNumber,
					MaxCoarseScale,
					SParams,
					(Image.OBJ)DontCareList,
					GradientMode,
					ProfileSize,
					Delta
					),
					false);
			}
		}

		/// <summary>
		/// Load shape finder container from file
		/// </summary>
		public static bool LoadSF(out SF sf, string fileName)
		{
			IntPtr handle = IntPtr.Zero;
			bool ret = ShapeFinderLib.LoadSF(out handle, fileName);
			// The out value is assigned even on failure, in which case it wraps whatever handle
			// the native call left, zero to begin with.
			sf = handle;
			return ret;
		}
		/// <summary>
		/// Load shape finder container from file
		/// </summary>
		public static bool LoadSF(out SharedSF sf, string fileName)
		{
			IntPtr handle = IntPtr.Zero;
			bool ret = ShapeFinderLib.LoadSF(out handle, fileName);
			// Only a successful load produces a SharedSF, which then owns the loaded reference.
			if (ret)
				sf = new SharedSF(handle, false);
			else
				sf = null;
			return ret;
		}
		/// <summary>
		/// Write shape finder container to file
		/// </summary>
		public static bool StoreSF(SF sf, string FileName)
		{
			return ShapeFinderLib.StoreSF(sf, FileName);
		}

		/// <summary>
		/// Release shape finder container
		/// </summary>
		public static int ReleaseSF(ref SF sf)
		{
			// The implicit cast turns a null sf into IntPtr.Zero, so a null argument reaches the
			// native release as a zero handle.
			IntPtr handle = sf;
			// Passed by ref so that the native side can rewrite the handle value on release.
			int ret = ShapeFinderLib.ReleaseSF(ref handle);
			// sf is replaced by a new SF holding the rewritten value. Other SF objects that copied
			// the same handle keep the old value and must not be used afterwards.
			sf = handle;
			return ret;
		}
		/// <summary>
		/// SharedSF cannot be release using <ref>ReleaseSF</ref>.
		/// </summary>
		[Obsolete("using ReleaseSF on a SharedSF object is not allowed", true)]
		public static int ReleaseSF(ref SharedSF sf)
		{
			// With error set to true, any call that binds to this overload fails at compile time.
			// The body only runs if it is invoked by other means, such as reflection.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Share shape finder container 
		///</summary>
		public static int ShareSF(SF sf)
		{
			// Adds a native reference that the caller owns and must balance with a later
			// ReleaseSF.
			return ShapeFinderLib.ShareSF(sf);
		}
		/// <summary>
		/// SharedSF is already shared.
		/// </summary>
		[Obsolete("using ShareSF on a SharedSF object is not allowed", true)]
		public static int ShareSF(SharedSF sf)
		{
			// Without this overload, a SharedSF argument would convert implicitly to SF and bind
			// to ShareSF(SF), adding a reference that no wrapper would ever release. The
			// exact-type match makes that a compile error instead.
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Extract model to later search feature-based in images
		/// </summary>
		public static SF CreateSFFromImage(
			Image.IMG image,
			int index,
			int mx, int my, 
			int fwl, int fwt, int fwr, int fwb, 
			int threshold,
			TSFGradientType gradientType)
		{
			// The enum is passed as its int value, 0 for Roberts and 1 for Sobel.
			return ShapeFinderLib.CreateSFFromImage(
				(Image.OBJ)image,
				index,
				mx, my,
				fwl,
				fwt, fwr, fwb,
				threshold,
				(int)gradientType);
		}
		/// <summary>
		///  Extract model to later search feature-based in images
		/// </summary>
		public static SharedSF CreateSharedSFFromImage(
			Image.IMG image,
			int index,
			int mx, int my, 
			int fwl, int fwt, int fwr, int fwb, 
			int threshold,
			TSFGradientType gradientType)
		{
			// The new handle's reference is adopted by the SharedSF, so it must not also be
			// released through ReleaseSF.
			return new SharedSF(
				ShapeFinderLib.CreateSFFromImage(
				(Image.OBJ)image,
				index,
				mx, my,
				fwl,
				fwt, fwr, fwb,
				threshold,
				(int)gradientType),
				false);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one by applying a transformation
		/// </summary>
		public static SF CreateTransformedSF(SF sf, Image.TMatrix m)
		{
			// The result is a separate container with its own reference. Releasing it does not
			// affect sf, and releasing sf does not affect it.
			return ShapeFinderLib.CreateTransformedSF(sf, m);
		}
		/// <summary>
		/// Create new shape finder container as copy of a original one by applying a transformation
		/// </summary>
		public static SharedSF CreateTransformedSharedSF(SF sf, Image.TMatrix m)
		{
			return new SharedSF(ShapeFinderLib.CreateTransformedSF(sf, m), false);
		}

		/// <summary>
		/// Create new shape finder container as a radially symmetric modification of a original one
		/// </summary>
		public static SF CreateRSymmetricSF(
			SF sf, double alpha0, double alpha1,
			int numAccus, int numPerAccu)
		{
			return ShapeFinderLib.CreateRSymmetricSF(
				sf, alpha0, alpha1, numAccus, numPerAccu);
		}

		/// <summary>
		/// Create new shape finder container as a radially symmetric modification of a original one
		/// </summary>
		public static SharedSF CreateRSymmetricSharedSF(
			SF sf, double alpha0, double alpha1,
			int numAccus, int numPerAccu)
		{
			// Adopts the new container's reference. sf keeps its own, independent lifetime.
			return new SharedSF(ShapeFinderLib.CreateRSymmetricSF(
				sf, alpha0, alpha1, numAccus, numPerAccu), false);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one
		/// </summary>
		public static SF CreateDuplicateSF(SF sf)
		{
			return ShapeFinderLib.CreateDuplicateSF(sf);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one
		/// </summary>
		public static SharedSF CreateDuplicateSharedSF(SF sf)
		{
			return new SharedSF(ShapeFinderLib.CreateDuplicateSF(sf), false);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one by applying translation
		/// </summary>
		public static SF CreateTranslatedSF(SF sf, int dX, int dY)
		{
			return ShapeFinderLib.CreateTranslatedSF(sf, dX, dY);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one by applying translation
		/// </summary>
		public static SharedSF CreateTranslatedSharedSF(SF sf, int dX, int dY)
		{
			return new SharedSF(ShapeFinderLib.CreateTranslatedSF(sf, dX, dY), false);
		}

		/// <summary>
		/// Create new shape finder container as copy of a original one by reversing the contrast
		/// </summary>
		public static SF CreateContrastReversedSF(SF sf)
		{
			return ShapeFinderLib.CreateContrastReversedSF(sf);
		}
		/// <summary>
		/// Create new shape finder container as copy of a original one by reversing the contrast
		/// </summary>
		public static SharedSF CreateContrastReversedSharedSF(SF sf)
		{
			return new SharedSF(ShapeFinderLib.CreateContrastReversedSF(sf), false);
		}
		/// <summary>
		///  Select one trained series for modification
		/// </summary>
		public static SF CreateSelectedSF(SF sf, int number) 
		{
			return ShapeFinderLib.CreateSelectedSF(sf, number);
		}

		/// <summary>
		/// Select one trained series for modification
		/// </summary>
		public static SharedSF CreateSelectedSharedSF(SF sf, int number) 
		{
			return new SharedSF(ShapeFinderLib.CreateSelectedSF(sf, number), false);
		}

		///<overloads>
		/// <summary> Create a circle-shaped shape finder </summary>
		///</overloads>
		///<summary>
		///The Shape Finder's model can be computed as a circle with given radius in
		///pixel. threshold is a expert-mode parameter, see demo and user's manual
		///for details.
		///</summary>
		///<param name="r">Radius of the circle to model in pixel</param>
		///<param name="threshold">Gradient threshold</param>
		///<param name="gradientType">Type of the used gradient filter</param>
		///<returns>The created shape finder object on success, NULL otherwise</returns>
		///<remarks>gradientType is a expert-mode parameter which defines the
		///used gradient filters.
		///</remarks>
		public static SF CreateSFCircle(
			double r,
			int threshold,
			TSFGradientType gradientType)
		{
			// Returns the native result unchecked. The documented failure result is NULL, which
			// shows up here as an SF that wraps zero.
			return ShapeFinderLib.CreateSFCircle(r, threshold, (int)gradientType);
		}

		/// <summary>
		/// Create a circle-shaped shape finder
		/// <seealso cref="CreateSFCircle(double, int, ShapeFinder.TSFGradientType)"/>
		/// </summary>
		public static SharedSF CreateSharedSFCircle(
			double r,
			int threshold,
			TSFGradientType gradientType)
		{
			return new SharedSF(ShapeFinderLib.CreateSFCircle(r, threshold, (int)gradientType), false);
		}

		///<overloads>
		///<summary>
		///Get a line-shaped model (either straight or bent)
		///</summary>
		///</overloads>
		///<summary>
		///The Shape Finder's model possibly is a curved segment (or a straight
		///line) with given length (which is the length of the segments bow) in pixel
		///and given rotation angle alpha in degree. threshold is a expert-mode
		///parameter, see demo and user's manual for details.
		///</summary>
		///<param name="alpha">Rotation angle in degree</param>
		///<param name="length">Length of the segments bow in pixel</param>
		///<param name="threshold">Gradient threshold</param>
		///<param name="gradientType">Type of the used gradient filter</param>
		///<returns>The created shape finder object on success, NULL otherwise</returns>
		///<remarks>
		///gradientType is a expert-mode parameter which defines the
		///used gradient filters.
		///</remarks>
		public static SF CreateSFSegment(
			double alpha,
			int length,
			int threshold,
			TSFGradientType gradientType)
		{
			return ShapeFinderLib.CreateSFSegment(alpha, length, threshold, (int)gradientType);
		}
		///<summary>
		///Get a line-shaped model (either straight or bent)
		///<seealso cref="CreateSFSegment(double, int, int, ShapeFinder.TSFGradientType)"/>
		///</summary>
		public static SharedSF CreateSharedSFSegment(
			double alpha,
			int length,
			int threshold,
			TSFGradientType gradientType)
		{
			return new SharedSF(ShapeFinderLib.CreateSFSegment(alpha, length, threshold, (int)gradientType), false);
		}

		///<overloads>
		///<summary>
		///Remove features in a rectangular region of interest
		///</summary>
		///</overloads>
		///<summary>
		///All gradient features inside a rectangular are erased. The returned shape 
		///finder uses the same feature window as the original one. Arguments Left, Top,
		///Right und Bottom define the rectangular region. Integer coordinates are
		///used in pixel.
		///</summary>
		public static SF DeleteSFFeatures(
			SF sf,
 
			  int left, int top,
			  int right, int bottom)
		{
			// The returned model is a new container, so the caller owns it separately from sf.
			return ShapeFinderLib.DeleteSFFeatures(sf, 
				left, top,
				right, bottom);		
		}

		///<overloads>
		///<summary>
		///Remove features in a rectangular region of interest
		///</summary>
		///<returns>A shared SF</returns>
		///</overloads>
		///<summary>
		///All gradient features inside a rectangular are erased. The returned shape 
		///finder uses the same feature window as the original one. Arguments Left, Top,
		///Right und Bottom define the rectangular region. Integer coordinates are
		///used in pixel.
		///</summary>
		public static SharedSF DeleteSharedSFFeatures(
			SF sf,
 
			  int left, int top,
			  int right, int bottom)
		{
			return new SharedSF(ShapeFinderLib.DeleteSFFeatures(sf, 
				left, top,
				right, bottom), false);		
		}

		/// <summary>
		/// Merge two models together
		/// </summary>
		/// <remarks>
		/// Both Shape Finders must have identical training and 
		/// feature windows and must be of type SF_Normal. This function joins the 
		/// feature vectors of both Shape Finders. The return value is a new model with 
		/// its own new container. The input models are not affected.
		/// </remarks>
		public static SF MergeSF(SF sf1, SF sf2)
		{
			// Per the remarks, the inputs are left unchanged, so sf1, sf2 and the result each need
			// their own release.
			return ShapeFinderLib.MergeSF(sf1, sf2);	
		}

		/// <summary>
		/// Merge two models together
		/// </summary>
		/// <remarks>
		/// Both Shape Finders must have identical training and 
		/// feature windows and must be of type SF_Normal. This function joins the 
		/// feature vectors of both Shape Finders. The return value is a new model with 
		/// its own new container. The input models are not affected.
		/// </remarks>
		public static SharedSF MergeSharedSF(SF sf1, SF sf2)
		{
			return new SharedSF(ShapeFinderLib.MergeSF(sf1, sf2), false);
		}

		/// <summary>
		/// Concatenate two models together
		/// </summary>
		/// <remarks>
		/// Both Shape Finders must have identical training 
		/// and feature windows and must be of type SF_Normal. Opposite to the merge 
		/// operation, concatenate works with more than one shape finder objects. The 
		/// first one denoted as settings  shp uses its training and feature window for all 
		/// succeeding computations, the list of features of all shape finders then being 
		/// joined. This type of model is from SF_MultiNormal type. The result of 
		/// SFSearch is the highest result among all feature vectors. Use 
		/// GetSearchIndex to retrieve the Shape Finder (of the list passed to the 
		/// concatenation operation) with highest result.
		/// </remarks>
		public static SF ConcatenateSF(SF sf1, SF sf2)
		{
			// The first argument supplies the training and feature windows used for the
			// concatenated model.
			return ShapeFinderLib.ConcatenateSF(sf1, sf2);
		}
		/// <summary>
		/// Concatenate two models together
		/// </summary>
		/// <remarks>
		/// Both Shape Finders must have identical training 
		/// and feature windows and must be of type SF_Normal. Opposite to the merge 
		/// operation, concatenate works with more than one shape finder objects. The 
		/// first one denoted as settings  shp uses its training and feature window for all 
		/// succeeding computations, the list of features of all shape finders then being 
		/// joined. This type of model is from SF_MultiNormal type. The result of 
		/// SFSearch is the highest result among all feature vectors. Use 
		/// GetSearchIndex to retrieve the Shape Finder (of the list passed to the 
		/// concatenation operation) with highest result.
		/// </remarks>
		public static SharedSF ConcatenateSharedSF(SF sf1, SF sf2)
		{
			return new SharedSF(ShapeFinderLib.ConcatenateSF(sf1, sf2), false);
		}
		/// <summary>
		/// Perform a Shape Finder pattern search
		/// </summary>
		/// <remarks>
		/// SFSearch searches the given image for the pattern coded in the Shape 
		/// Finder. The SF uses an optimized algorithm to retrieve further information 
		/// about the pattern's position, orientation and scale inside the image. 
		/// Therefore the search is not done in the region given by left, top, right and 
		/// bottom, but in a rather larger region called the search region. Starting from 
		/// offset this region is expanded to all borders of the image.
		/// </remarks>
		public static bool SFSearch(
			SF sf,
			Image.IMG image,
			int index,
			int left,
			int top,
			int right,
			int bottom,
			int pitch,
			out int x,
			out int y,
			out int classIndex,
			out int featValue,
			out Image.IMG outImage)
		{
			IntPtr outPtr;
			bool ret = ShapeFinderLib.SFSearch(
				sf,
				(Image.OBJ)image,
				index,
				left,
				top,
				right,
				bottom,
				pitch,
				out x,
				out y,
				out classIndex,
				out featValue,
				out outPtr);
			// Wrapped regardless of ret. x, y, classIndex and featValue are likewise only
			// meaningful when ret is true.
			outImage = (Image.IMG)outPtr;
			return ret;
		}
		/// <summary>
		/// Perform a Shape Finder pattern search
		/// </summary>
		/// <remarks>
		/// SFSearch searches the given image for the pattern coded in the Shape 
		/// Finder. The SF uses an optimized algorithm to retrieve further information 
		/// about the pattern's position, orientation and scale inside the image. 
		/// Therefore the search is not done in the region given by left, top, right and 
		/// bottom, but in a rather larger region called the search region. Starting from 
		/// offset this region is expanded to all borders of the image.
		/// </remarks>
		public static bool SFSearch(
			SF sf,
			Image.IMG image,
			int index,
			int left,
			int top,
			int right,
			int bottom,
			int pitch,
			out int x,
			out int y,
			out int classIndex,
			out int featValue,
			out SharedImg outImage)
		{
			IntPtr outPtr;
			bool ret = ShapeFinderLib.SFSearch(
				sf,
				(Image.OBJ)image,
				index,
				left,
				top,
				right,
				bottom,
				pitch,
				out x,
				out y,
				out classIndex,
				out featValue,
				out outPtr);
			// The output image gets a counted wrapper only on success, otherwise it is null.
			if (ret)
				outImage = new SharedImg(outPtr, false);
			else
				outImage = null;
			return ret;
		}

		/// <summary>
		/// Generate image representing the shape finder with a certain classId
		/// </summary>
		public static Image.IMG GetSFImage(int classID, SF sf )
		{
			// Gives a plain image handle that the caller owns. A failed call shows up as a wrapper
			// around whatever the native side returned.
			return (Image.IMG)ShapeFinderLib.GetSFImage(classID, sf);
		}
		/// <summary>
		/// Generate image representing the shape finder with a certain classId
		/// </summary>
		public static SharedImg GetSFSharedImage(int classID, SF sf)
		{
			// Wrapped without checking the result, so a zero handle yields a SharedImg around zero
			// rather than null.
			return new SharedImg(ShapeFinderLib.GetSFImage(classID, sf), false);
		}
		/// <summary>
		/// Get threshold of shape finder
		/// </summary>
		public static int GetSFThreshold(SF sf)
		{
			return ShapeFinderLib.GetSFThreshold(sf);
		}

		/// <summary>
		/// Set comparison threshold of shape finder
		/// </summary>
		public static bool SetSFThreshold(SF sf, int threshold)
		{
			return ShapeFinderLib.SetSFThreshold(sf, threshold);
		}
		/// <summary>
		/// Read out the angular tolerance of shape finder
		/// </summary>
		public static int GetSFAngularTolerance(SF sf)
		{
			return ShapeFinderLib.GetSFAngularTolerance(sf);
		}

		/// <summary>
		/// Set the angular tolerance of shape finder
		/// </summary>
		public static bool SetSFAngularTolerance(SF sf, int AngularTolerance)
		{
			return ShapeFinderLib.SetSFAngularTolerance(sf, AngularTolerance);
		}
		/// <summary>
		/// Get number of features of the shape finder
		/// </summary>
		public static int GetSFFeatureNumber(SF sf)
		{
			return ShapeFinderLib.GetSFFeatureNumber(sf);
		}
		/// <summary>
		/// Get number of classes of the shape finder
		/// </summary>
		public static int GetSFClassNumber(SF sf)
		{
			return ShapeFinderLib.GetSFClassNumber(sf);
		}
		/// <summary>
		/// Get the feature window of the shape finder
		/// </summary>
		public static bool GetSFFeatureWindow(SF sf, out int fwl, out int fwt, out int fwr, out int fwb)
		{
			return ShapeFinderLib.GetSFFeatureWindow(sf, out fwl, out fwt, out fwr, out fwb);
		}

		/// <summary>
		/// Get the gradient type of the shape finder
		/// </summary>
		public static TSFGradientType GetSFGradienttype(SF sf)
		{
			// The cast does not validate the value, so a native value other than 0 or 1 comes back
			// as an unnamed enum value.
			return (TSFGradientType)ShapeFinderLib.GetSFGradienttype(sf);
		}

		/// <summary>
		/// Compute a gradient directions distribution
		/// </summary>
		public static bool SFGradHistogram(
			Image.IMG imageIn,
			int index,
			int left,
			int top,
			int right,
			int bottom,
			TSFGradientType filterType,
			int[] histogram)
		{
			// A null histogram fails here with a NullReferenceException before any native call is
			// made.
			if (histogram.Rank > 1)
				throw new ArgumentException("array's rank must be 1");

			// The native side fills 256 entries, so shorter arrays are refused. Longer arrays are
			// accepted and only their first 256 entries are written.
			if (histogram.Length < 256)
				throw new ArgumentException("array must be 256 entries long");

			// The array is handed to the native call, which writes the distribution into it in
			// place.
			return ShapeFinderLib.SFGradHistogram(
				(Image.OBJ)imageIn,
				index,
				left,
				top,
				right,
				bottom,
				(int)filterType,
				histogram);
		}
	}

	/// <summary>
	/// Reference-counted SF handle
	/// </summary>
	public class SharedSF : SharedObj
	{
		/// <summary>
		/// Constructor from a handle
		/// </summary>
		public SharedSF(IntPtr handle, bool share) :
			base(handle, share)
		{
		}
		/// <summary>
		/// Constructor from a handle
		/// </summary>
		public SharedSF(IntPtr handle) : this(handle, true) { }
		/// <summary>
		/// Constructor from a long: C#-specific
		/// </summary>
		public SharedSF(long handle) : this(new IntPtr(handle)) { }
		/// <summary>
		/// Constructor from a SF 
		/// </summary>
		public SharedSF(ShapeFinder.SF handle, bool share)
			: this(handle.ToIntPtr(), share)
		{
		}
		/// <summary>
		/// Constructor from a SF 
		/// </summary>
		public SharedSF(ShapeFinder.SF handle) : this(handle, true) { }
		/// <summary>
		/// Constructor 
		/// </summary>
		public SharedSF() : this(IntPtr.Zero, false) { }

		/// <summary>
		/// Increase the usage counter of this SF
		/// </summary>
		protected override void ShareObject()
		{
			// Adds one native reference to the wrapped container. The ReleaseSF in Dispose
			// balances it.
			ShapeFinderLib.ShareSF(handle_);
		}

		/// <summary>
		/// Decrease the usage counter of this SF
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// The release runs only while the base has not yet recorded disposal. base.Dispose is
			// called after it, so this check still sees the state from before the current call.
			if (!base.Disposed)
			{
				// Gives up this wrapper's single reference. The native container disappears only
				// once every other holder has released as well.
				ShapeFinderLib.ReleaseSF(ref handle_);
				// Cleared so that a later implicit cast to SF on a disposed object yields zero
				// rather than a handle that has already been released.
				handle_ = IntPtr.Zero;
			}
			// Must come after the release so that the check above is not already true on the first
			// dispose.
			base.Dispose(disposing);
		}

		/// <summary>
		/// Implicit cast to the SF handle
		/// </summary>
		public static implicit operator ShapeFinder.SF (SharedSF obj)
		{
			// The resulting SF carries no reference of its own. It stays valid only as long as
			// this SharedSF is not disposed, and a null SharedSF maps to a zero handle.
			return obj != null ? obj.Handle : IntPtr.Zero; 
		}
	}
}
