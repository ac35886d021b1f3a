/*
 * Wraps a GCHandle in one pointer-sized value, so a .NET object can be passed to native code as an
 * integer and looked up again later. Constructing from an object allocates a handle that keeps the
 * object alive until Free is called; constructing from an IntPtr or a long only rewraps an
 * existing handle value. Target and Free turn the stored pointer back into a GCHandle, and both
 * rethrow failures with the handle value, app domain and thread in the message.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Reference to a .NET object held through a GC handle.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Explicit, Pack = 8)]
    public struct ObjectId
    {
        /// <summary>
        /// This is the only field and sits at offset 0, so the struct has exactly the layout of an
        /// IntPtr.
        /// </summary>
        [FieldOffset(0)]
        private IntPtr m_ref;

        public static ObjectId Zero;

        static ObjectId()
        {
            Zero = new ObjectId(IntPtr.Zero);
        }

        public ObjectId(object obj)
        {
            m_ref = IntPtr.Zero;
            // A null object keeps a zero handle instead of allocating one.
            if (obj != null)
                m_ref = GCHandle.ToIntPtr(GCHandle.Alloc(obj));
        }

        public ObjectId(IntPtr reference)
        {
            m_ref = reference;
        }

        public ObjectId(long reference)
        {
            m_ref = (IntPtr)reference;
        }

        /// <summary>
        /// Copies of an ObjectId share one handle, so it must be freed only once. Free does not
        /// clear m_ref, so IsNonNull stays true afterwards.
        /// </summary>
        public void Free()
        {
            if (m_ref != IntPtr.Zero)
            {
                GCHandle handle = GCHandle.FromIntPtr(m_ref);
                try
                {
                    handle.Free();
                }
                catch (Exception e)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat("DISPOSE handle: 0x{0} ", m_ref.ToString("X"));
                    builder.AppendFormat(" in domain [{0}] and thread {1}",
                        AppDomain.CurrentDomain.FriendlyName,
                        Convert.ToString(AppDomain.GetCurrentThreadId()));
                    throw new Exception(builder.ToString(), e);
                }
            }
        }

        public long ToNative()
        {
            return m_ref.ToInt64();
        }

        public IntPtr ToIntPtr()
        {
            return m_ref;
        }

        public string ToString(string format)
        {
            return m_ref.ToInt64().ToString(format);
        }

        public bool IsNull
        {
            get { return m_ref == IntPtr.Zero; }
        }

        public bool IsNonNull
        {
            get { return m_ref != IntPtr.Zero; }
        }

        public object Target
        {
            get
            {
                // A zero handle returns null without calling into GCHandle.
                if (IntPtr.Zero.Equals(m_ref))
                    return null;

                object target;
                try
                {
                    GCHandle handle = GCHandle.FromIntPtr(m_ref);
                    target = handle.Target;
                }
                catch (Exception e)
                {
                    StringBuilder builder = new StringBuilder();
                    builder.AppendFormat("TARGET handle: 0x{0} ", m_ref.ToString("X"));
                    int threadId = AppDomain.GetCurrentThreadId();
                    builder.AppendFormat(" in domain [{0}] and thread {1}",
                        AppDomain.CurrentDomain.FriendlyName, threadId.ToString());
                    throw new Exception(builder.ToString(), e);
                }
                return target;
            }
        }

        public override int GetHashCode()
        {
            return m_ref.GetHashCode();
        }

        /// <summary>
        /// Compares handle values, not targets, so two ObjectIds made separately from the same
        /// object are unequal.
        /// </summary>
        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.m_ref == b.m_ref;
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return a.m_ref != b.m_ref;
        }
    } // ObjectId
}
