using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NationalInstruments.LabVIEW
{
    // LabVIEW's callback for a .NET event: the registration's cookie and user parameter, the event args' ObjectId.
    public delegate void LVEventCallback(IntPtr cookie, IntPtr userParam, Int64 eventArgs);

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
            // invokeType must carry Instance or Static along with Public or NonPublic, or the
            // lookup finds nothing and throws DNError.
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
            // The name is matched using the flags given in invokeType. A missing member throws
            // DNError with kDNErrMemberNotFound.
            MemberInfo member = isField ? (MemberInfo)type.GetField(name, (BindingFlags)invokeType) : type.GetProperty(name, (BindingFlags)invokeType);
            if (member == null)
                throw new DNError(DNConstants.kDNErrMemberNotFound, (isField ? "no field " : "no property ") + name + " in " + type.FullName);
            return member;
        }

        // Creates in the host's licence context when it passes one, else in this runtime's
        // design-time or run-time one: the component's own licence provider decides.
        public Object CreateInstance(Type type, Object[] args, Int32 isDesigntime, Int64 licenseContext)
        {
            LicenseContext context = (isDesigntime != 0) ? m_designtimeContext : m_runtimeContext;
            if (licenseContext != 0)
                context = (LVLicenseContext)new ObjectId(licenseContext).Target;
            return LicenseManager.CreateWithContext(type, context, args);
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
            if (removeObjFromSyncInvokeTable != 0)
            {
                // Target is read here, so the handlers must be unhooked before Free. A null event
                // name removes every handler on the object.
                lock (m_events)
                    RemoveEvents(objectId.Target, null, IntPtr.Zero);
            }
            objectId.Free();
        }

        public unsafe void GetTypeInfoForObject(ObjectId objectId, IntPtr pTypeInfo)
        {
            DNObjUtils.ToTypeInfo(objectId.Target.GetType(), (LVTypeInfo*)pTypeInfo);
        }

        public unsafe void FreeTypeInfo(IntPtr pTypeInfo)
        {
            DNObjUtils.FreeTypeInfo((LVTypeInfo*)pTypeInfo);
        }

        // Hooks (isReg) or unhooks a handler on the named event of target (of type, for a static
        // event) that calls LabVIEW's callback vepp with the cookie, userParam and the event args.
        public void RegisterEvent(Boolean isReg, Type type, ObjectId target, Int32 eType, Int32 eFlags, String eventName, IntPtr vepp, IntPtr cookie, IntPtr userParam)
        {
            EventInfo info = type.GetEvent(eventName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (info == null)
                throw new DNError(DNConstants.kDNErrMemberNotFound, "no event " + eventName + " in " + type.FullName);
            Object obj = target.Target;
            lock (m_events)
            {
                if (isReg)
                {
                    // The registration is kept so that unregistering can pass the same delegate
                    // instance to RemoveEventHandler. A different instance would remove nothing.
                    LVEventCallback callback = (LVEventCallback)Marshal.GetDelegateForFunctionPointer(vepp, typeof(LVEventCallback));
                    EventRegistration registration = new EventRegistration(obj, info, callback, cookie, userParam);
                    // Each call adds a separate handler, even for a repeated event and cookie.
                    // Unregistering removes all handlers that match that event and cookie.
                    info.AddEventHandler(obj, registration.Handler);
                    m_events.Add(registration);
                }
                else
                    RemoveEvents(obj, info.Name, cookie);
            }
        }

        // Unhooks obj's handlers: those of the event and cookie, or all of them when eventName is null.
        private void RemoveEvents(Object obj, String eventName, IntPtr cookie)
        {
            // Walking backwards lets RemoveAt run without skipping the next entry. Targets are
            // compared by reference.
            for (int i = m_events.Count - 1; i >= 0; i--)
            {
                EventRegistration registration = (EventRegistration)m_events[i];
                if (registration.Target == obj && (eventName == null || (registration.Event.Name == eventName && registration.Cookie == cookie)))
                {
                    registration.Event.RemoveEventHandler(obj, registration.Handler);
                    m_events.RemoveAt(i);
                }
            }
        }

        private sealed class EventRegistration
        {
            public EventRegistration(Object target, EventInfo info, LVEventCallback callback, IntPtr cookie, IntPtr userParam)
            {
                Target = target;
                Event = info;
                Cookie = cookie;
                m_callback = callback;
                m_userParam = userParam;
                // OnEvent must stay public and keep this name. Binding fails with
                // ArgumentException unless the handler type accepts (object, EventArgs) or a
                // subtype of EventArgs.
                Handler = Delegate.CreateDelegate(info.EventHandlerType, this, typeof(EventRegistration).GetMethod("OnEvent"));
            }

            public void OnEvent(Object sender, EventArgs e)
            {
                // Runs on whichever thread raises the event and passes LabVIEW a handle to the
                // event args.
                m_callback(Cookie, m_userParam, new ObjectId(e).ToNative());
            }

            public readonly Object Target;
            public readonly EventInfo Event;
            public readonly IntPtr Cookie;
            public readonly Delegate Handler;
            private readonly LVEventCallback m_callback;
            private readonly IntPtr m_userParam;
        }

        // The key that a design-time creation of the type was granted.
        public String GetRuntimeLicenseKey(String typeName)
        {
            // Returns the key that the design-time context saved when it created the type. It is
            // read here so that it can be handed to SetRuntimeLicenseKey for later run-time
            // creations.
            return m_designtimeContext.GetSavedLicenseKey(typeName);
        }

        // The key that later run-time creations of the type present.
        public void SetRuntimeLicenseKey(String typeName, String licenseKey)
        {
            m_runtimeContext.SetSavedLicenseKey(typeName, licenseKey);
        }

        private LVConvert m_convert;
        private ArrayList m_events = new ArrayList();
        private LVLicenseContext m_designtimeContext = new LVLicenseContext(LicenseUsageMode.Designtime);
        private LVLicenseContext m_runtimeContext = new LVLicenseContext(LicenseUsageMode.Runtime);
    } // DNRuntime
}
