using System;
using System.Runtime.InteropServices;
using System.Reflection;
using UnitDriversInterfaces;

namespace UniversalUnitDriver
{
    /// <summary>
    /// Return driver informations
    /// </summary>
    /// <remarks>GEN-31967 Modified the installer such that the driver is only installed in GSC or Server.
    /// This breaks the registry driver discovery.
    /// We need the class to remain in this driver assembly for now, until we figure out a different way to implement .dll discovery.
    /// </remarks>
    [ComVisible(true)]
    [Guid("17b733c4-0e31-4825-89ae-afe2cd1c8911")]
    [Obfuscation(Exclude = true, StripAfterObfuscation = true, ApplyToMembers = true)]
    [ClassInterface(ClassInterfaceType.None)]
    [ComDefaultInterface(typeof(IUnitDriverInfo))]
    public class UniversalUnitDriverInfo : UnitDriverBase.AbstractUnitDriverInfo
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public UniversalUnitDriverInfo() : base()
        {
            // This Id is used by Security Center to identify the driver. This shouldn't change.
            m_driverIdGuid = new System.Guid("{B17D3921-6036-4cab-BDEF-B7638871C935}");
        }

        /// <summary>
        /// Returns info about the driver
        /// </summary>
        public override void GetDriverInfo(out string driverName, out string version, out string path)
        {
            InternalGetDriverInfo(out driverName, out version, out path);

        }

        /// <summary>
        /// Returns driver guid
        /// </summary>
        /// <remarks>driverGuid is the UnitDriverGuid(B) of <see cref="UniversalUnitDriverInfo"/>obtained using UUIDGEN (Not the <see cref="m_driverIdGuid"/>)</remarks>
        /// <param name="driverGuid">The registry driver GUID</param>
        public override void GetDriverGuid(out string driverGuid)
        {
            // "B" format gives the braced form, for example
            // "{2756acac-ff4f-4408-8d6a-948e1682428a}".
            driverGuid = typeof(UniversalUnitDriverComAdapter).GUID.ToString("B");
        }

        /// <summary>
        /// Gets the discovery guid for this driver
        /// When null, this driver does not implement discovery.
        /// </summary>
        public override void GetDriverDiscoveryGuid(out string discoveryGuid)
        {
            // Null signals that this driver offers no discovery.
            discoveryGuid = null;
        }
    }
}
