/*
 * Keeps .NET licence keys in a Hashtable keyed by a type's full name, and reports a usage mode
 * fixed at construction. The Type overloads that LicenseManager calls pass through to the string
 * overloads, so both read and write the same map.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Reflection;

namespace NationalInstruments.LabVIEW
{
    // ------------------------------------------------------------
    /// <summary>
    /// Licence context that LabVIEW creates components in: keeps
    /// the licence keys by type name.
    /// </summary>
    public sealed class LVLicenseContext : LicenseContext
    {
        public LVLicenseContext(LicenseUsageMode usageMode)
        {
            m_usageMode = usageMode;
            m_keys = new Hashtable();
        }

        public override LicenseUsageMode UsageMode
        {
            get { return m_usageMode; }
        }

        public String GetSavedLicenseKey(String typeName)
        {
            // A type name that was never set gives null, because the Hashtable indexer returns
            // null for a missing key.
            return (String)m_keys[typeName];
        }

        public override String GetSavedLicenseKey(Type type, Assembly resourceAssembly)
        {
            return GetSavedLicenseKey(type.FullName);
        }

        public override void SetSavedLicenseKey(Type type, String key)
        {
            SetSavedLicenseKey(type.FullName, key);
        }

        public void SetSavedLicenseKey(String typeName, String key)
        {
            m_keys[typeName] = key;
        }

        private LicenseUsageMode m_usageMode;
        private Hashtable m_keys;
    } // LVLicenseContext
}
