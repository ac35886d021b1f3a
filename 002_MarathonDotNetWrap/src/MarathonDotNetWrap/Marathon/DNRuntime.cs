using System;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Does the work that CrossDomainServer asks of it: conversions,
    /// members, casts, IUnknown, type info, events and licence keys.
    /// </summary>
    public sealed class DNRuntime
    {
        public DNRuntime(Int64 appDomain)
        {
            m_convert = new LVConvert(appDomain);
        }

        public unsafe ObjectId ConvertToDNType(IntPtr pLvData, IntPtr td, Type type)
        {
            return m_convert.ConvertToDNType((void*)pLvData, (IlvTypeDescriptor*)td, type);
        }

        public unsafe Object ConvertToDNTypeNew(IntPtr pLvData, IntPtr td, Type type)
        {
            return m_convert.ConvertToDNTypeNew((void*)pLvData, (IlvTypeDescriptor*)td, type);
        }

        public unsafe void ConvertToLVTypeNew(Object obj, IntPtr pLvData, IntPtr td)
        {
            m_convert.ConvertToLVTypeNew(obj, (void*)pLvData, (IlvTypeDescriptor*)td);
        }

        public void InvokeProperty(Int32 invokeType, Type type, Object target, String propName, Type propType, Boolean isProperty, ref Object param, IntPtr td)
        {
            throw new NotImplementedException("issue 6");
        }

        public void GetSetField(Int32 invokeType, Type type, Object target, String fieldName, Boolean isField, ref Object param)
        {
            throw new NotImplementedException("issue 6");
        }

        public Boolean IsDownCastOK(ObjectId objectId, Type type)
        {
            throw new NotImplementedException("issue 6");
        }

        public IntPtr GetIUnknownForObject(ObjectId objectId)
        {
            throw new NotImplementedException("issue 6");
        }

        public ObjectId GetObjectForIUnknown(IntPtr pIUnknown)
        {
            throw new NotImplementedException("issue 6");
        }

        public void FreeInstance(ObjectId objectId, Int32 removeObjFromSyncInvokeTable)
        {
            throw new NotImplementedException("issue 6");
        }

        public unsafe void GetTypeInfoForObject(ObjectId objectId, IntPtr pTypeInfo)
        {
            DNObjUtils.ToTypeInfo(objectId.Target.GetType(), (LVTypeInfo*)pTypeInfo);
        }

        public unsafe void FreeTypeInfo(IntPtr pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo((LVTypeInfo*)pTypeInfo);
        }

        public void RegisterEvent(Boolean isReg, Type type, ObjectId target, Int32 eType, Int32 eFlags, String eventName, IntPtr vepp, IntPtr cookie, IntPtr userParam)
        {
            throw new NotImplementedException("issue 7");
        }

        public String GetRuntimeLicenseKey(String typeName)
        {
            throw new NotImplementedException("issue 8");
        }

        public void SetRuntimeLicenseKey(String typeName, String licenseKey)
        {
            throw new NotImplementedException("issue 8");
        }

        private LVConvert m_convert;
    } // DNRuntime
}
