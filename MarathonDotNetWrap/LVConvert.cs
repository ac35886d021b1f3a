/*
 * Converts between LabVIEW data, reached through raw pointers and type descriptors, and .NET
 * objects, and copies flat blocks of primitive values between unmanaged memory and managed arrays.
 * A conversion to .NET either returns the object or wraps it in an ObjectId whose GC handle the
 * caller then owns. Null LabVIEW data gives ObjectId.Zero or null instead of a conversion.
 * ArrayBounds describes one dimension of an array, and IncIndices steps an index vector through
 * those bounds like an odometer. The From... functions each turn one scalar value into its .NET
 * counterpart.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
	/// <summary>
	/// Bounds of one array dimension. IncIndices reads lBound and numElems, and
	/// CopyToPrimativeArray sizes its result from numElems of the first entry only.
	/// </summary>
	internal class ArrayBounds
	{
		public int lBound;
		public int uBound;
		public int numElems;
	}


    /// <summary>
    /// Type convertion helper class.
    /// </summary>
    internal partial class LVConvert
    {
        // -------------------------------------
        // methods
        // -------------------------------------

        public LVConvert(System.Int64 appDomain)
        {
            // LVFreesCookies starts true and the cookie list starts empty; the app-domain value is
            // only stored here.
            m_appDomain = appDomain;
            m_lvFreesCookies = true;
            m_cookieList = new ArrayList();
        }

        public bool LVFreesCookies
        {
            get {return m_lvFreesCookies;}
            set {m_lvFreesCookies = value;}
        }

		// -------------------------------------
		// TDNObject <-> CO(A)
		// -------------------------------------
		unsafe public ObjectId ConvertToDNType(void *pLvData, IlvTypeDescriptor* td, Type type)
		{
			// A null pointer gives ObjectId.Zero without allocating anything. Otherwise the
			// converted object gets a new GC handle, which stays allocated until ObjectId.Free is
			// called on it.
			if (pLvData == null)
				return ObjectId.Zero;  // null cluster

			object obj = ConvertToObject(pLvData, td, type);
			return new ObjectId(obj);
		}

        unsafe public void ConvertToLVTypeNew(Object obj, void* pLvData, IlvTypeDescriptor* td)
        {
            // When either the destination or the object is null, nothing happens and the LabVIEW
            // data keeps its value.
            if (pLvData == null || obj == null)
                return;

            ConvertToLVType(obj, pLvData, td);
        }

        unsafe public Object ConvertToDNTypeNew(void *pLvData, IlvTypeDescriptor* td, Type type)
        {
            // Unlike ConvertToDNType, this returns the object itself, so no handle is allocated
            // and none needs freeing.
            if (pLvData == null)
                return null;

            return ConvertToObject(pLvData, td, type);
        }

		// --------------------------

		/// <summary>
		/// Does conversion to .NET type create copy?
		/// </summary>
		/// <param name="type"></param>
		/// <returns></returns>
		static public bool CreatesCopy(Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			// Returns true for primitives, decimal, DateTime, string, arrays and enums; classes
			// and non-primitive structs give false. A null type throws ArgumentNullException.
			return
				(   type.IsPrimitive	||
					type.Equals(typeof(decimal)) ||
					type.Equals(typeof(DateTime)) ||
					type.Equals(typeof(String)) ||
					type.IsArray ||
					type.IsEnum
				);
		}
        // -------------------------------------
		// manual conversion functions
		// -------------------------------------
        public static UInt32 FromUL(UInt32 data) { return data; }
        public static Int32 FromIL(Int32 data) { return data; }
        public static Byte FromUB(Byte data) { return data; }

        /// <summary>
        /// The 16-bit value is cast straight to a char code unit, so 65 gives 'A'.
        /// </summary>
        public static Char FromChar(UInt16 data) { return (Char)data; }

        public static SByte FromIB(SByte data) { return data; }
        public static UInt16 FromUW(UInt16 data) { return data; }
        public static Int16 FromIW(Int16 data) { return data; }
        public static UInt64 FromU64(UInt64 data) { return data; }
        public static Int64 FromI64(Int64 data) { return data; }
        public static Single FromFS(Single data) { return data; }
        public static Double FromFD(Double data) { return data; }
        /// <summary>
        /// The explicit cast throws OverflowException for NaN, for infinities and for values
        /// outside the decimal range.
        /// </summary>
        public static Decimal FromFDDec(Double data) { return (Decimal)data; }
        /// <summary>
        /// Only the byte value 1 is true; 0, 2 and 255 all give false.
        /// </summary>
        public static bool FromBoolCode(Byte data) { return data == 1; }

        public static unsafe String FromPathCode(PathRef* data)
        {
            byte** pStr = null;
            String ret = null;
            try
            {
                // A null pointer, or a value that fails FIsAPath, yields "" rather than null. The
                // handle from PathToCString is disposed in the finally block even if building the
                // string throws. The text is read as a null-terminated 8-bit string.
                if (data != null && Module1.FIsAPath(data) != 0)
                {
                    pStr = Module1.PathToCString(data);
                    ret = new String((sbyte*)*pStr);
                }
                else
                    ret = "";
            }
            finally
            {
                if (pStr != null)
                    Module1.DSDisposeHandle(pStr);
            }
            return ret;
        }

        // -------------------------------------
        // utility functions
        // -------------------------------------
		private static void IncIndices(int[] indices, int numDims, int curDim, ArrayBounds[] boundsArray, bool fromLeftMost)
		{
			// Advances the indices by one element and carries into the next dimension: rightward
			// when fromLeftMost is true, leftward otherwise. Example with two dimensions of 2 and
			// 3 elements, both lower bounds 0, fromLeftMost true: {0,0} becomes {1,0}, then {0,1},
			// because dimension 0 is full, resets and carries. At the end of the final dimension
			// the indices are left unchanged, with no wrap-around.
			ArrayBounds bounds = boundsArray[curDim];
			int curVal = indices[curDim];
			int lb;
            lb = bounds.lBound;

            if ((curVal - lb) < bounds.numElems - 1)
                indices[curDim] = curVal+1;
            else
            {
                if (fromLeftMost)
                {
                    if(curDim == numDims -1)
                        return;
                }
                else
                {
                    if(curDim == 0)
                        return;
                }

                // ------------------------
                indices[curDim] = lb;
                // The full dimension is reset to its lower bound before the carry moves one
                // dimension in the chosen direction.
                int curStep = 1;
				if (!fromLeftMost)
					curStep = -curStep;
				IncIndices(indices, numDims, curDim + curStep, boundsArray, fromLeftMost);
            }
        }

		/// <summary>
		/// Copies numElems of the first bounds entry from arrP into a new one-dimensional array;
		/// later dimensions are not read. An unsigned type is copied into the signed array of the
		/// same size, so a UInt32 request returns an Int32[] with the same bits. Any other element
		/// type, such as Boolean or Decimal, returns null.
		/// </summary>
		private unsafe  static System.Array CopyToPrimativeArray
            (byte *arrP, Type elementType, ArrayBounds[] arrayBounds)
		{
			System.Array arr = null;
			if (elementType.Equals(typeof(System.Int32)) || elementType.Equals(typeof(System.UInt32)))
			{
				System.Int32[] returnArray = new System.Int32[arrayBounds[0].numElems];
				if (returnArray != null)
				{
					System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
				}
				arr = returnArray;
			}
			else if (elementType.Equals(typeof(System.Double)))
			{
				System.Double[] returnArray = new System.Double[arrayBounds[0].numElems];
				if (returnArray != null)
				{
					System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
				}
				arr = returnArray;
			}
			else if (elementType.Equals(typeof(System.Single)))
			{
				System.Single[] returnArray = new System.Single[arrayBounds[0].numElems];
				if (returnArray != null)
				{
					System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
				}
				arr = returnArray;
			}			
			else if (elementType.Equals(typeof(System.Int16)) || elementType.Equals(typeof(System.UInt16)))
			{
				System.Int16[] returnArray = new System.Int16[arrayBounds[0].numElems];
				if (returnArray != null)
				{
					System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
				}
				arr = returnArray;
			}
			else if (elementType.Equals(typeof(System.Int64)) || elementType.Equals(typeof(System.UInt64)))
			{
				System.Int64[] returnArray = new System.Int64[arrayBounds[0].numElems];
				if (returnArray != null)
				{
					System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
				}
				arr = returnArray;
			}
			else if (elementType.Equals(typeof(System.Char)))
			{
				System.Char[] returnArray = new System.Char[arrayBounds[0].numElems];
				if (returnArray != null)
				{
                    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
                }
				arr = returnArray;
			}
			else if (elementType.Equals(typeof(System.Byte)) || elementType.Equals(typeof(System.SByte)))
			{
				System.Byte[] returnArray = new System.Byte[arrayBounds[0].numElems];
				if (returnArray != null)
				{
                    System.Runtime.InteropServices.Marshal.Copy((System.IntPtr)arrP, 
						returnArray, 0, returnArray.Length);
                }
				arr = returnArray;
			}
			
			return arr;
		}

		private unsafe static bool CopyFromPrimativeArray(System.Array pArray, byte *arrP)
		{
			bool isCopied = false;
			// The element type is taken from the first element, so pArray must hold at least one
			// non-null element. A non-primitive type returns false and copies nothing.
			Type elementType = pArray.GetValue(0).GetType();

			if (!elementType.IsPrimitive)
				return isCopied;
			else if (elementType.Equals(typeof(System.Int32)) || elementType.Equals(typeof(System.UInt32)))
			{
				// Each branch copies only when the array's runtime type passes the as-cast;
				// otherwise the method returns false and arrP is left alone. The whole array
				// length is copied, so arrP must have room for every element.
				System.Int32[] arr = pArray as System.Int32[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Double)))
			{
				System.Double[] arr = pArray as System.Double[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Single)))
			{
				System.Single[] arr = pArray as System.Single[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Int16)) || elementType.Equals(typeof(System.UInt16)))
			{
				System.Int16[] arr = pArray as System.Int16[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Int64)) || elementType.Equals(typeof(System.UInt64)))
			{
				System.Int64[] arr = pArray as System.Int64[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Char)))
			{
				System.Char[] arr = pArray as System.Char[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
                    isCopied = true;
				}
			}
			else if (elementType.Equals(typeof(System.Byte)) || elementType.Equals(typeof(System.SByte)))
			{
				System.Byte[] arr = pArray as System.Byte[];
				if (arr != null)
				{
					System.Runtime.InteropServices.Marshal.Copy(arr, 0, (System.IntPtr)arrP, 
						arr.Length);
					isCopied = true;
				}
			}

			return isCopied;
		}

        // -------------------------------------
        // fields
        // -------------------------------------
        private System.Int64 m_appDomain;
        /// <summary>
        /// Read and written only through the LVFreesCookies property in this class.
        /// </summary>
        private bool m_lvFreesCookies;
        private ArrayList m_cookieList;
	} // LVConvert
} // NationalInstruments.LabVIEW
