// Stand-in for the image library, which can't be had here: handles to the native images and
// pixel lists in libSF.so, with only the calls that the library, its example and its tests make.
using System;
using System.Runtime.InteropServices;

namespace Cvb
{
	/// <summary>
	/// Images, pixel lists and matrices handed to the Shape Finder
	/// </summary>
	public static class Image
	{
		const string LIB = "SF";

		/// <summary>
		/// Plain wrapper around a native object handle; it never changes the reference count
		/// </summary>
		public class OBJ
		{
			readonly IntPtr handle_;

			/// <summary>
			/// Construct from a handle
			/// </summary>
			protected OBJ(IntPtr handle) { handle_ = handle; }

			/// <summary>
			/// Cast to the handle; a null object gives zero
			/// </summary>
			public static implicit operator IntPtr(OBJ obj) { return obj == null ? IntPtr.Zero : obj.handle_; }
		}

		/// <summary>
		/// Handle to an 8-bit image with one or more planes
		/// </summary>
		public class IMG : OBJ
		{
			IMG(IntPtr handle) : base(handle) { }

			/// <summary>
			/// Cast a handle to IMG
			/// </summary>
			public static explicit operator IMG(IntPtr handle) { return new IMG(handle); }
		}

		/// <summary>
		/// Handle to a list of entries of a fixed number of doubles
		/// </summary>
		public class PIXELLIST : OBJ
		{
			PIXELLIST(IntPtr handle) : base(handle) { }

			/// <summary>
			/// Cast a handle to PIXELLIST
			/// </summary>
			public static explicit operator PIXELLIST(IntPtr handle) { return new PIXELLIST(handle); }
		}

		/// <summary>
		/// 2x2 matrix, passed by value to the native side
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		public struct TMatrix
		{
			/// <summary> Row 1, column 1 </summary>
			public double A11;
			/// <summary> Row 1, column 2 </summary>
			public double A12;
			/// <summary> Row 2, column 1 </summary>
			public double A21;
			/// <summary> Row 2, column 2 </summary>
			public double A22;
		}

		[DllImport(LIB)] static extern IntPtr ImgCreate(int width, int height, int planes, byte[] data);
		[DllImport(LIB)] static extern bool ImgSize(IntPtr img, out int width, out int height, out int planes);
		[DllImport(LIB)] static extern bool ImgRead(IntPtr img, int plane, [Out] byte[] data);
		[DllImport(LIB)] static extern IntPtr PlCreate(int dimension);
		[DllImport(LIB)] static extern bool PlAdd(IntPtr list, double[] entry);
		[DllImport(LIB)] static extern int PlSize(IntPtr list, out int dimension);
		[DllImport(LIB)] static extern bool PlRead(IntPtr list, int index, [Out] double[] entry);
		[DllImport(LIB)] internal static extern int ShareObj(IntPtr obj);
		[DllImport(LIB)] internal static extern int ReleaseObj(ref IntPtr obj);

		/// <summary>
		/// Create an image from its pixels, plane after plane, each row after row
		/// </summary>
		public static IMG CreateImage(int width, int height, int planes, byte[] data)
		{
			if (data == null || data.Length != width * height * planes)
				throw new ArgumentException("data must hold width * height * planes bytes", "data");
			return (IMG)ImgCreate(width, height, planes, data);
		}

		/// <summary>
		/// Read the size of an image; false for a handle that is no image
		/// </summary>
		public static bool GetImageSize(IMG img, out int width, out int height, out int planes)
		{
			return ImgSize(img, out width, out height, out planes);
		}

		/// <summary>
		/// Read the pixels of one plane, row after row; null for a bad image or plane
		/// </summary>
		public static byte[] GetImagePlane(IMG img, int plane)
		{
			int width, height, planes;
			GetImageSize(img, out width, out height, out planes);
			byte[] data = new byte[width * height];
			return ImgRead(img, plane, data) ? data : null;
		}

		/// <summary>
		/// Create an empty pixel list whose entries hold dimension doubles
		/// </summary>
		public static PIXELLIST CreatePixelList(int dimension)
		{
			return (PIXELLIST)PlCreate(dimension);
		}

		/// <summary>
		/// Append an entry to a pixel list
		/// </summary>
		public static bool AddPixel(PIXELLIST list, params double[] entry)
		{
			int dimension;
			PlSize(list, out dimension);
			if (entry == null || entry.Length != dimension)
				return false;
			return PlAdd(list, entry);
		}

		/// <summary>
		/// Number of entries in a pixel list
		/// </summary>
		public static int PixelListCount(PIXELLIST list)
		{
			int dimension;
			return PlSize(list, out dimension);
		}

		/// <summary>
		/// Read one entry of a pixel list; null when the index is out of range
		/// </summary>
		public static double[] GetPixel(PIXELLIST list, int index)
		{
			int dimension;
			PlSize(list, out dimension);
			double[] entry = new double[dimension];
			return PlRead(list, index, entry) ? entry : null;
		}

		/// <summary>
		/// Drop a reference to an image or pixel list; gives the references that remain
		/// </summary>
		public static int ReleaseObject(OBJ obj)
		{
			IntPtr handle = obj;
			return ReleaseObj(ref handle);
		}
	}
}
