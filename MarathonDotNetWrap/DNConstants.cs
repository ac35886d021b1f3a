/*
 * Holds the numeric error codes that the entry points hand back to LabVIEW: zero for success, 1
 * for a bad parameter, and the block 1173 to 1181 for specific reflection and conversion failures.
 */
using System;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Error codes that the entry points return to LabVIEW.
    /// 1172 is DNError's general .NET error.
    /// </summary>
    public sealed class DNConstants
    {
        public const Int32 kNI_NOERROR = 0;
        public const Int32 kDNErrInvalidParam = 1;
        public const Int32 kDNErrInternal = 1173;
        public const Int32 kDNErrLoadingAssembly = 1174;
        public const Int32 kDNErrLoadingType = 1175;
        public const Int32 kDNErrListingClasses = 1176;
        public const Int32 kDNErrListingMethods = 1177;
        public const Int32 kDNErrListingProps = 1178;
        public const Int32 kDNErrListingEvents = 1179;
        /// <summary>
        /// LVConvert's UnsupportedType builds its DNError with this code.
        /// </summary>
        public const Int32 kDNErrUnsupportedType = 1180;
        /// <summary>
        /// DNRuntime raises it when a field, property or event name does not resolve.
        /// </summary>
        public const Int32 kDNErrMemberNotFound = 1181;
    }
}
