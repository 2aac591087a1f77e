using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using UnitDriversInterfaces;
using System.Reflection;

namespace UniversalUnitDriver
{
    using GeneticStatusCode = UnitDriverCommon.StatusCode;

    /// <summary>
    /// COM class GUID; GetDriverGuid returns it as the registry driver GUID, so changing it breaks
    /// registration.
    /// </summary>
    [Guid("2756acac-ff4f-4408-8d6a-948e1682428a")]
    [ComVisible(true)]
    [Obfuscation(Exclude = true, StripAfterObfuscation = true, ApplyToMembers = true)]
    [ComSourceInterfaces(typeof(IUnitDriverEvents))]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IUnitDriver))]
    public class UniversalUnitDriverComAdapter : UnitDriverBase.UnitDriverComAdapter
    {
        /// <summary>
        /// The driver is built inside the base constructor call and only linked back to this
        /// adapter afterwards, so it cannot raise COM events while its constructor runs.
        /// </summary>
        public UniversalUnitDriverComAdapter()
            : base(new UniversalUnitDriver()) // Create Driver
        {
            // Now made Driver use the ComAdapter object to method-linking ("callback") 
            // UnitDriversInterfaces::IUnitDriverEvents implementation in the ComAdapter
            // by passing a reference to the callback interface
            m_driver.Init(this, m_dispatcherQueue);
            
        } // Universal Unit Driver Com Adapter
    } // Universal Unit Driver Com Adapter
}
