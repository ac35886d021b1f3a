using System;

namespace NationalInstruments.LabVIEW
{
    internal partial class LVConvert
    {
        unsafe public Object ConvertToObject(void* pLvData, IlvTypeDescriptor* td, Type type)
        {
            throw new NotImplementedException("issue 5");
        }

        unsafe public void ConvertToLVType(Object obj, void* pLvData, IlvTypeDescriptor* td)
        {
            throw new NotImplementedException("issue 5");
        }
    } // LVConvert
}
