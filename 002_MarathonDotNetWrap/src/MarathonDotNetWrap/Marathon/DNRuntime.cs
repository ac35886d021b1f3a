using System;
using System.Reflection;
using System.Runtime.InteropServices;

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

        // Gets (getProp) or sets a property, looked up with the BindingFlags in invokeType.
        public void InvokeProperty(Int32 invokeType, Type type, Object target, String propName, Type propType, Boolean getProp, ref Object param, IntPtr td)
        {
            PropertyInfo property = (PropertyInfo)FindMember(invokeType, type, propName, false);
            if (getProp)
                param = property.GetValue(target, null);
            else
                property.SetValue(target, param, null);
        }

        // Gets (getField) or sets a field, looked up with the BindingFlags in invokeType.
        public void GetSetField(Int32 invokeType, Type type, Object target, String fieldName, Boolean getField, ref Object param)
        {
            FieldInfo field = (FieldInfo)FindMember(invokeType, type, fieldName, true);
            if (getField)
                param = field.GetValue(target);
            else
                field.SetValue(target, param);
        }

        public Type MemberType(Int32 invokeType, Type type, String name, Boolean isField)
        {
            MemberInfo member = FindMember(invokeType, type, name, isField);
            return isField ? ((FieldInfo)member).FieldType : ((PropertyInfo)member).PropertyType;
        }

        private MemberInfo FindMember(Int32 invokeType, Type type, String name, Boolean isField)
        {
            MemberInfo member = isField ? (MemberInfo)type.GetField(name, (BindingFlags)invokeType) : type.GetProperty(name, (BindingFlags)invokeType);
            if (member == null)
                throw new DNError(DNConstants.kDNErrMemberNotFound, (isField ? "no field " : "no property ") + name + " in " + type.FullName);
            return member;
        }

        public Object CreateInstance(Type type, Object[] args, Int32 isDesigntime, Int64 licenseContext)
        {
            return Activator.CreateInstance(type, args);
        }

        public Boolean IsDownCastOK(ObjectId objectId, Type type)
        {
            return type.IsInstanceOfType(objectId.Target);
        }

        public IntPtr GetIUnknownForObject(ObjectId objectId)
        {
            return Marshal.GetIUnknownForObject(objectId.Target);
        }

        public ObjectId GetObjectForIUnknown(IntPtr pIUnknown)
        {
            return new ObjectId(Marshal.GetObjectForIUnknown(pIUnknown));
        }

        public void FreeInstance(ObjectId objectId, Int32 removeObjFromSyncInvokeTable)
        {
            objectId.Finalize2();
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
