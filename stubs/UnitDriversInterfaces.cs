// Stand-in for UnitDriversInterfaces, the COM interfaces between the archiver and a unit driver,
// and their XML messages.
using System;
using System.Collections.Generic;
using Cameras.Common.Parameters;
using UnitDriverBase;
using UnitDriverCommon;
using UnitDriversInterfaces.XmlInterface;

namespace UnitDriversInterfaces
{
    public interface IUnitDriverInfo
    {
        void GetDriverInfo(out string driverName, out string version, out string path);

        void GetDriverGuid(out string driverGuid);

        void GetDriverDiscoveryGuid(out string discoveryGuid);
    }

    /// <summary>What the host calls; each call is synchronous.</summary>
    public interface IUnitDriver
    {
        ResponseMsg Connect(Guid unitGuid, ConnectParams connectParams);

        ResponseMsg GetCapabilities(Guid unitGuid, out EntityCaps caps);

        ResponseMsg SendCommand(Guid unitGuid, Command command);

        ResponseMsg SetConfig(Guid unitGuid, SetConfigParams setConfigParams);

        ResponseMsg Disconnect(Guid unitGuid);
    }

    public interface IUnitDriverEvents
    {
    }
}

namespace UnitDriversInterfaces.XmlInterface
{
    public enum CommandType { Ping, GetStreamUri, StartStream, StopStream, SerialData }

    public class Command
    {
        public CommandType Type { get; set; }
        public Guid EntityGuid { get; set; }
        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
        public string hexData { get; set; }
    }

    public class SetConfigParams
    {
        public Guid EntityGuid { get; set; }
        public ParamValuePairContainer Params { get; set; } = new ParamValuePairContainer();
    }

    public class ResponseParams
    {
        public StatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class OnCommand : ResponseParams
    {
        public List<ParamValuePairResponse> Params { get; } = new List<ParamValuePairResponse>();
    }
}
