/*
 * Converts between LabVIEW data, given as a pointer plus a type descriptor whose typeCode selects
 * the layout, and .NET objects. ConvertToObject reads LabVIEW data and ConvertToLVType writes it.
 * Arrays go through ToArray and FromArray, which try a whole-block primitive copy first and
 * otherwise convert element by element, calling back into the two converters. DefaultType and
 * ElementSize map each code to its .NET type and byte size. Codes without a mapping raise a
 * DNError with kDNErrUnsupportedType.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    internal partial class LVConvert
    {
        // LabVIEW type codes
        private const Int32 iB = 0x01, iW = 0x02, iL = 0x03, iQ = 0x04, uB = 0x05, uW = 0x06, uL = 0x07, uQ = 0x08;
        private const Int32 fS = 0x09, fD = 0x0A, boolCode = 0x21, stringCode = 0x30, pathCode = 0x32, arrayCode = 0x40, refNumCode = 0x70;

        /// <summary>
        /// type may be null, which yields the default type; the requested type only changes the
        /// result for Char, Decimal, enums and array element types.
        /// </summary>
        unsafe public Object ConvertToObject(void* pLvData, IlvTypeDescriptor* td, Type type)
        {
            Object obj;
            switch (td->typeCode)
            {
                case iB: obj = FromIB(*(SByte*)pLvData); break;
                case iW: obj = FromIW(*(Int16*)pLvData); break;
                case iL: obj = FromIL(*(Int32*)pLvData); break;
                case iQ: obj = FromI64(*(Int64*)pLvData); break;
                case uB: obj = FromUB(*(Byte*)pLvData); break;
                case uW:
                    // A uW value read for a Char target returns at once, so it never passes
                    // through the enum step below.
                    if (type == typeof(Char))
                        return FromChar(*(UInt16*)pLvData);
                    obj = FromUW(*(UInt16*)pLvData);
                    break;
                case uL: obj = FromUL(*(UInt32*)pLvData); break;
                case uQ: obj = FromU64(*(UInt64*)pLvData); break;
                case fS: obj = FromFS(*(Single*)pLvData); break;
                case fD:
                    // A Decimal target converts the double through FromFDDec and returns before
                    // the enum step.
                    if (type == typeof(Decimal))
                        return FromFDDec(*(Double*)pLvData);
                    obj = FromFD(*(Double*)pLvData);
                    break;
                case boolCode: return FromBoolCode(*(Byte*)pLvData);
                case stringCode:
                    LStr** str = *(LStr***)pLvData;
                    // The string slot holds a handle; a null handle reads as an empty string,
                    // otherwise cnt bytes are decoded as UTF-8.
                    return (str == null) ? "" : Encoding.UTF8.GetString((*str)->str, (*str)->cnt);
                case pathCode: return FromPathCode(*(PathRef**)pLvData);
                // With a target type, its element type drives element conversion; without one,
                // ToArray falls back to DefaultType.
                case arrayCode: return ToArray(*(Int32***)pLvData, td, (type != null) ? type.GetElementType() : null);
                // A refnum holds the Int64 native id of an ObjectId, resolved back to the object.
                case refNumCode: return new ObjectId(*(Int64*)pLvData).Target;
                default: throw UnsupportedType(td);
            }
            // Only numeric codes reach here; for an enum target, for example, an iL value of 2
            // becomes the enum member whose value is 2.
            if (type != null && type.IsEnum)
                return Enum.ToObject(type, obj);
            return obj;
        }

        /// <summary>
        /// Convert.ToXxx throws OverflowException when the value does not fit, such as 200 for iB,
        /// and rounds halves to even, so 2.5 written as iL becomes 2.
        /// </summary>
        unsafe public void ConvertToLVType(Object obj, void* pLvData, IlvTypeDescriptor* td)
        {
            switch (td->typeCode)
            {
                case iB: *(SByte*)pLvData = Convert.ToSByte(obj); break;
                case iW: *(Int16*)pLvData = Convert.ToInt16(obj); break;
                case iL: *(Int32*)pLvData = Convert.ToInt32(obj); break;
                case iQ: *(Int64*)pLvData = Convert.ToInt64(obj); break;
                case uB: *(Byte*)pLvData = Convert.ToByte(obj); break;
                case uW: *(UInt16*)pLvData = Convert.ToUInt16(obj); break;
                case uL: *(UInt32*)pLvData = Convert.ToUInt32(obj); break;
                case uQ: *(UInt64*)pLvData = Convert.ToUInt64(obj); break;
                case fS: *(Single*)pLvData = Convert.ToSingle(obj); break;
                case fD: *(Double*)pLvData = Convert.ToDouble(obj); break;
                case boolCode: *(Byte*)pLvData = (Byte)(Convert.ToBoolean(obj) ? 1 : 0); break;
                case stringCode: DNObjUtils.ToLStrHandle(obj.ToString(), (LStr***)pLvData); break;
                case arrayCode: FromArray((Array)obj, (Int32***)pLvData, td); break;
                // The object is wrapped in a new ObjectId, and its native id is what LabVIEW
                // stores.
                case refNumCode: *(Int64*)pLvData = new ObjectId(obj).ToNative(); break;
                default: throw UnsupportedType(td);
            }
        }

        // An array handle holds Int32 dimSizes[numDims], then the elements.
        unsafe private Array ToArray(Int32** handle, IlvTypeDescriptor* td, Type elementType)
        {
            IlvTypeDescriptor* elemTd = td->elementType;
            ArrayBounds[] bounds = new ArrayBounds[td->numDims];
            int[] lengths = new int[td->numDims];
            int count = 1;
            for (int i = 0; i < td->numDims; i++)
            {
                bounds[i] = new ArrayBounds();
                // A null handle gives zero for every dimension, so count is 0 and elems stays
                // null.
                bounds[i].numElems = lengths[i] = (handle == null) ? 0 : (*handle)[i];
                // count is the product of the dimension sizes, for example 2 by 3 gives 6.
                count *= lengths[i];
            }
            // Elements begin right after the numDims Int32 sizes, 8 bytes in for a 2D array.
            byte* elems = (handle == null) ? null : (byte*)(*handle + td->numDims);
            if (elementType == null)
                elementType = DefaultType(elemTd);
            // The block copy is tried only for a non-empty 1D array whose requested element type
            // is the default for its LabVIEW code.
            if (td->numDims == 1 && count > 0 && elementType == DefaultType(elemTd))
            {
                Array primitives = CopyToPrimativeArray(elems, elementType, bounds);
                // A null result, or one with a different element type, falls through to
                // element-by-element conversion.
                if (primitives != null && primitives.GetType().GetElementType() == elementType)
                    return primitives;
            }
            Array arr = Array.CreateInstance(elementType, lengths);
            int[] indices = new int[td->numDims];
            // Strings, paths and nested arrays occupy a pointer-sized handle each, so element i
            // sits at i * size.
            int size = ElementSize(elemTd);
            for (int i = 0; i < count; i++)
            {
                arr.SetValue(ConvertToObject(elems + i * size, elemTd, elementType), indices);
                // IncIndices advances the index tuple after each element, while the source
                // advances linearly by size bytes.
                IncIndices(indices, td->numDims, td->numDims - 1, bounds, false);
            }
            return arr;
        }

        unsafe private void FromArray(Array arr, Int32*** pHandle, IlvTypeDescriptor* td)
        {
            int size = ElementSize(td->elementType);
            // The handle needs the dimension sizes plus all elements: a 2 by 3 Int32 array needs
            // 2*4 + 6*4 = 32 bytes.
            uint bytes = (uint)(td->numDims * sizeof(Int32) + arr.Length * size);
            if (*pHandle == null)
                *pHandle = (Int32**)Module1.DSNewHandle(bytes);
            else
                Module1.DSSetHandleSize(*pHandle, bytes);
            ArrayBounds[] bounds = new ArrayBounds[td->numDims];
            for (int i = 0; i < td->numDims; i++)
            {
                bounds[i] = new ArrayBounds();
                // The descriptor's numDims must match arr.Rank, since GetLength is called for each
                // of its dimensions.
                bounds[i].numElems = (**pHandle)[i] = arr.GetLength(i);
            }
            byte* elems = (byte*)(**pHandle + td->numDims);
            // An empty array stops after the sizes are written; otherwise the function returns
            // here only if the block copy succeeded.
            if (arr.Length == 0 || (arr.Rank == 1 && arr.GetType().GetElementType() == DefaultType(td->elementType) && CopyFromPrimativeArray(arr, elems)))
                return;
            // Zeroing matters for handle elements: a string slot then reads as null, so
            // ToLStrHandle makes a new handle instead of resizing leftover bytes.
            for (int i = 0; i < arr.Length * size; i++)
                elems[i] = 0;
            int[] indices = new int[td->numDims];
            for (int i = 0; i < arr.Length; i++)
            {
                ConvertToLVType(arr.GetValue(indices), elems + i * size, td->elementType);
                IncIndices(indices, td->numDims, td->numDims - 1, bounds, false);
            }
        }

        unsafe private static Type DefaultType(IlvTypeDescriptor* td)
        {
            switch (td->typeCode)
            {
                case iB: return typeof(SByte);
                case iW: return typeof(Int16);
                case iL: return typeof(Int32);
                case iQ: return typeof(Int64);
                case uB: return typeof(Byte);
                case uW: return typeof(UInt16);
                case uL: return typeof(UInt32);
                case uQ: return typeof(UInt64);
                case fS: return typeof(Single);
                case fD: return typeof(Double);
                case boolCode: return typeof(Boolean);
                case stringCode: case pathCode: return typeof(String);
                // A refnum element maps to Object, since the ObjectId can hold any object.
                case refNumCode: return typeof(Object);
                default: throw UnsupportedType(td);
            }
        }

        unsafe private static int ElementSize(IlvTypeDescriptor* td)
        {
            switch (td->typeCode)
            {
                case iB: case uB: case boolCode: return 1;
                case iW: case uW: return 2;
                case iL: case uL: case fS: return 4;
                case iQ: case uQ: case fD: case refNumCode: return 8;
                // These are handles, so their size follows IntPtr.Size: 4 bytes in a 32-bit
                // process and 8 in a 64-bit one.
                case stringCode: case pathCode: case arrayCode: return IntPtr.Size;
                default: throw UnsupportedType(td);
            }
        }

        /// <summary>
        /// Returns the error so that each caller can throw it; the code prints as two hex digits,
        /// so 16 appears as 0x10.
        /// </summary>
        unsafe private static DNError UnsupportedType(IlvTypeDescriptor* td)
        {
            return new DNError(DNConstants.kDNErrUnsupportedType, "LabVIEW type code 0x" + td->typeCode.ToString("X2") + " is not converted");
        }
    } // LVConvert
}
