// Stand-in for UnitDriverBase, the archiver's base of unit drivers: the COM adapter, the abstract
// driver and unit, messages, the HTTP page retriever, capability building and GUID helpers.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Microsoft.Ccr.Core;
using UnitDriverCommon;
using UnitDriverCommon.Xml;
using UnitDriversInterfaces;
using UnitDriversInterfaces.XmlInterface;

namespace UnitDriverBase
{
    public interface IUnitDriverCallbacks
    {
    }

    public class ThreadSafeDictionary<TKey, TValue> : ConcurrentDictionary<TKey, TValue>
    {
    }

    public class ResponseMsg
    {
        public ResponseMsg(ResponseParams responseParams) { ResponseParams = responseParams; }

        public ResponseParams ResponseParams { get; }

        public void SetErrorInfo(StatusCode statusCode, string errorMessage)
        {
            ResponseParams.StatusCode = statusCode;
            ResponseParams.ErrorMessage = errorMessage;
        }

        public bool IsOk() { return ResponseParams.StatusCode == StatusCode.OK; }

        public void ResetToOkStatus() { SetErrorInfo(StatusCode.OK, null); }
    }

    public class RequestMsg
    {
        public Uri Url { get; set; }
        public ConnectParams ConnectParams { get; set; }
    }

    public class SimpleHttpRequestMsg : RequestMsg
    {
        /// <param name="url">What follows the host: "/page" or ":8080/page".</param>
        public SimpleHttpRequestMsg(ConnectParams connectParams, string url, string postData = null)
        {
            ConnectParams = connectParams;
            Url = new Uri("http://" + connectParams.IPv4 + url);
            PostData = postData;
        }

        public string PostData { get; }
    }

    public class HttpResponseMsg
    {
        public int StatusCode { get; set; }
    }

    /// <summary>Runs an iterator of tasks; an exception ends it and goes to Trace.</summary>
    public class SafeIterativeTask : ITask
    {
        private readonly Func<IEnumerator<ITask>> m_iterator;

        public SafeIterativeTask(Func<IEnumerator<ITask>> iterator) { m_iterator = iterator; }

        public void Execute()
        {
            try
            {
                Run(m_iterator());
            }
            catch (Exception e)
            {
                Trace.TraceError(e.ToString());
            }
        }

        internal static void Run(IEnumerator<ITask> iterator)
        {
            while (iterator != null && iterator.MoveNext())
                iterator.Current?.Execute();
        }
    }

    public abstract class HttpPageRetriever
    {
        public IEnumerator<ITask> GetWebPage(RequestMsg requestMsg, ResponseMsg responseMsg)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(requestMsg.Url);
                request.Timeout = 5000;
                request.Credentials = new NetworkCredential(requestMsg.ConnectParams.UserName, requestMsg.ConnectParams.Password);
                var postData = (requestMsg as SimpleHttpRequestMsg)?.PostData;
                if (postData != null)
                {
                    request.Method = "POST";
                    var bytes = Encoding.UTF8.GetBytes(postData);
                    using (var body = request.GetRequestStream())
                        body.Write(bytes, 0, bytes.Length);
                }

                using (var answer = (HttpWebResponse)request.GetResponse())
                using (var reader = new StreamReader(answer.GetResponseStream()))
                {
                    ParseResultPage(requestMsg, reader.ReadToEnd(), responseMsg, new HttpResponseMsg { StatusCode = (int)answer.StatusCode });
                }
            }
            catch (Exception e)
            {
                ProcessException(e, responseMsg);
            }
            yield break;
        }

        protected abstract void ParseResultPage(RequestMsg requestMsg, string page, ResponseMsg responseMsg);

        protected abstract void ParseResultPage(RequestMsg requestMsg, string page, ResponseMsg responseMsg, HttpResponseMsg internalResponseMsg);

        protected void ProcessException(Exception e, ResponseMsg responseMsg)
        {
            var answer = (e as WebException)?.Response as HttpWebResponse;
            responseMsg.SetErrorInfo(
                answer != null && answer.StatusCode == HttpStatusCode.Unauthorized ? StatusCode.ACCESS_DENIED : StatusCode.UNIT_NOT_FOUND,
                e.Message);
        }
    }

    public static class CommonGuidHelpers
    {
        /// <summary>An MD5 of the disambiguator and the text.</summary>
        public static Guid GenerateGuidFromString(string text, uint disambiguator)
        {
            using (var md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(disambiguator + "|" + text)));
        }

        public static Guid GenerateGuidFromIpAddrAndPort(uint disambiguator, IPAddress address, int port)
        {
            return GenerateGuidFromString(address + ":" + port, disambiguator);
        }
    }

    /// <summary>Holds one unit model and builds the capabilities of a unit from it.</summary>
    public class EntityCapsBuilder
    {
        public enum GuidScheme { SpecificGuids }

        internal readonly XElement Model;

        public EntityCapsBuilder(XElement model)
        {
            Model = model;
            Configuration = UnitModelReader.Read(model);
        }

        public EntityCapsConfiguration Configuration { get; }

        /// <summary>
        /// The root gets unitGuid; each sub-entity a GUID made from unitGuid, its place and index.
        /// </summary>
        public EntityCaps BuildEntityCaps(Guid unitGuid, GuidScheme guidScheme, ConnectParams connectParams)
        {
            return Build(Configuration, unitGuid, unitGuid, string.Empty);
        }

        private static EntityCaps Build(EntityCapsConfiguration configuration, Guid guid, Guid unitGuid, string place)
        {
            var caps = new EntityCaps
            {
                Guid = guid,
                Type = configuration.Type,
                Params = Copy(configuration.Capabilities),
                InternalParams = Copy(configuration.InternalCapabilities)
            };
            var subEntities = configuration.SubEntitiesCapsConfiguration;
            for (int i = 0; i < subEntities.Count; i++)
            {
                for (int instance = 0; instance < subEntities[i].NumberOfInstances; instance++)
                {
                    string subPlace = place + "/" + i + "#" + instance;
                    caps.SubEntities.Add(Build(subEntities[i], CommonGuidHelpers.GenerateGuidFromString(unitGuid + subPlace, 0), unitGuid, subPlace));
                }
            }
            return caps;
        }

        private static ParamValuePairContainer Copy(ParamValuePairContainer source)
        {
            var copy = new ParamValuePairContainer();
            foreach (var pair in source)
                copy.Add(pair);
            return copy;
        }
    }

    public abstract class AbstractUnitDriverInfo : IUnitDriverInfo
    {
        protected Guid m_driverIdGuid;

        public abstract void GetDriverInfo(out string driverName, out string version, out string path);

        public abstract void GetDriverGuid(out string driverGuid);

        public abstract void GetDriverDiscoveryGuid(out string discoveryGuid);

        /// <summary>Name, version and folder of the concrete class's assembly.</summary>
        protected void InternalGetDriverInfo(out string driverName, out string version, out string path)
        {
            var assembly = GetType().Assembly;
            driverName = assembly.GetName().Name;
            version = assembly.GetName().Version.ToString();
            path = Path.GetDirectoryName(assembly.Location);
        }
    }

    public abstract class AbstractUnit : IDisposable
    {
        protected ConnectParams m_connectParams;
        protected IUnitDriverCallbacks m_driverCallbacks;
        protected DispatcherQueue m_dispatcherQueue;
        protected EntityCaps m_Caps;

        protected AbstractUnit(ConnectParams connectParams, IUnitDriverCallbacks driverCallbacks, DispatcherQueue dispatcherQueue)
        {
            m_connectParams = connectParams;
            m_driverCallbacks = driverCallbacks;
            m_dispatcherQueue = dispatcherQueue;
        }

        public Guid UnitGuid { get; set; }

        public EntityCapsBuilder CapsBuilder { get; set; }

        public EntityCaps Caps
        {
            get { return m_Caps; }
            set { m_Caps = value; }
        }

        public abstract IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg);
        public abstract IEnumerator<ITask> DoPostGetCapabilitiesSetup(ResponseMsg responseMsg);
        public abstract IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_StartStream(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_StopStream(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSendCommand_SerialData(ResponseMsg responseMsg, Command sendCommandParams);
        public abstract IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams);
        public abstract IEnumerator<ITask> Stop();

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    public abstract class AbstractUnitDriver : IDisposable
    {
        protected ThreadSafeDictionary<string, EntityCapsBuilder> m_UnitCapabilitiesConfiguration = new ThreadSafeDictionary<string, EntityCapsBuilder>();
        protected IUnitDriverCallbacks m_comAdapter;
        protected DispatcherQueue m_dispatcherQueue;
        private readonly ThreadSafeDictionary<Guid, AbstractUnit> m_units = new ThreadSafeDictionary<Guid, AbstractUnit>();

        public abstract string DriverName { get; }

        public abstract bool DriverCreatesCaps { get; }

        public void Init(IUnitDriverCallbacks comAdapter, DispatcherQueue dispatcherQueue)
        {
            m_comAdapter = comAdapter;
            m_dispatcherQueue = dispatcherQueue;
        }

        public abstract IEnumerator<ITask> Connect(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg);

        protected abstract uint GetDriverGuidDisambiguator();

        protected abstract string GetSpecificDriverAssemblyPath();

        protected abstract AbstractUnit CreateUnit(ConnectParams connectParams, object optional);

        /// <summary>Folder of the concrete driver's assembly.</summary>
        protected string GetCallingAssemblyPath()
        {
            return Path.GetDirectoryName(GetType().Assembly.Location);
        }

        /// <summary>Reads one model file into the dictionary; false when it can't be read or parsed.</summary>
        protected bool LoadUnitsConfiguration(string file, ThreadSafeDictionary<string, EntityCapsBuilder> dictionary)
        {
            try
            {
                foreach (var model in XDocument.Load(file).Root.Elements("UnitModel"))
                    dictionary[(string)model.Attribute("Name")] = new EntityCapsBuilder(model);
                return true;
            }
            catch (Exception e)
            {
                Trace.TraceWarning("{0}: {1}", file, e.Message);
                return false;
            }
        }

        protected EntityCapsBuilder GetUnitCapabilitiesConfiguration(string modelName)
        {
            EntityCapsBuilder builder;
            return m_UnitCapabilitiesConfiguration.TryGetValue(modelName, out builder) ? builder : null;
        }

        protected IEnumerator<ITask> ProcessConnectResponse(Guid unitGuid, ConnectParams connectParams, ResponseMsg responseMsg, Guid generatedGuid, string modelName, object optional)
        {
            if (responseMsg.IsOk())
            {
                var unit = CreateUnit(connectParams, optional);
                unit.UnitGuid = generatedGuid;
                // A builder of the unit's own, so what its GetCapabilities changes stays in it.
                unit.CapsBuilder = new EntityCapsBuilder(GetUnitCapabilitiesConfiguration(modelName).Model);
                m_units[unitGuid] = unit;
            }
            yield break;
        }

        internal IEnumerator<ITask> GetCapabilities(Guid unitGuid, ResponseMsg responseMsg)
        {
            var unit = Find(unitGuid, responseMsg);
            return unit == null ? null : Then(unit.GetCapabilities(responseMsg), () => responseMsg.IsOk() ? unit.DoPostGetCapabilitiesSetup(responseMsg) : null);
        }

        internal IEnumerator<ITask> SendCommand(Guid unitGuid, ResponseMsg responseMsg, Command command)
        {
            var unit = Find(unitGuid, responseMsg);
            if (unit == null)
                return null;
            switch (command.Type)
            {
                case CommandType.Ping: return unit.DoSendCommand_Ping(responseMsg, command);
                case CommandType.GetStreamUri: return unit.DoSendCommand_GetStreamUri(responseMsg, command);
                case CommandType.StartStream: return unit.DoSendCommand_StartStream(responseMsg, command);
                case CommandType.StopStream: return unit.DoSendCommand_StopStream(responseMsg, command);
                default: return unit.DoSendCommand_SerialData(responseMsg, command);
            }
        }

        internal IEnumerator<ITask> SetConfig(Guid unitGuid, ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            return Find(unitGuid, responseMsg)?.DoSetConfig(responseMsg, setConfigParams);
        }

        internal IEnumerator<ITask> Disconnect(Guid unitGuid, ResponseMsg responseMsg)
        {
            var unit = Find(unitGuid, responseMsg);
            if (unit == null)
                return null;
            m_units.TryRemove(unitGuid, out _);
            return Then(unit.Stop(), () => { unit.Dispose(); return null; });
        }

        internal EntityCaps GetUnitCaps(Guid unitGuid)
        {
            AbstractUnit unit;
            return m_units.TryGetValue(unitGuid, out unit) ? unit.Caps : null;
        }

        private AbstractUnit Find(Guid unitGuid, ResponseMsg responseMsg)
        {
            AbstractUnit unit;
            if (!m_units.TryGetValue(unitGuid, out unit))
                responseMsg.SetErrorInfo(StatusCode.UNIT_NOT_FOUND, "Unit " + unitGuid + " is not connected.");
            return unit;
        }

        /// <summary>The tasks of first, then those of the iterator that next makes.</summary>
        private static IEnumerator<ITask> Then(IEnumerator<ITask> first, Func<IEnumerator<ITask>> next)
        {
            while (first.MoveNext())
                yield return first.Current;
            var second = next();
            while (second != null && second.MoveNext())
                yield return second.Current;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            foreach (var unit in m_units.Values)
                unit.Dispose();
            m_units.Clear();
        }
    }

    public class UnitDriverComAdapter : IUnitDriver, IUnitDriverCallbacks
    {
        protected AbstractUnitDriver m_driver;
        protected DispatcherQueue m_dispatcherQueue = new DispatcherQueue();

        public UnitDriverComAdapter(AbstractUnitDriver driver)
        {
            m_driver = driver;
        }

        public ResponseMsg Connect(Guid unitGuid, ConnectParams connectParams)
        {
            return Run(new ResponseParams(), response => m_driver.Connect(unitGuid, connectParams, response));
        }

        public ResponseMsg GetCapabilities(Guid unitGuid, out EntityCaps caps)
        {
            var answer = Run(new ResponseParams(), response => m_driver.GetCapabilities(unitGuid, response));
            caps = m_driver.GetUnitCaps(unitGuid);
            return answer;
        }

        public ResponseMsg SendCommand(Guid unitGuid, Command command)
        {
            return Run(new OnCommand(), response => m_driver.SendCommand(unitGuid, response, command));
        }

        public ResponseMsg SetConfig(Guid unitGuid, SetConfigParams setConfigParams)
        {
            return Run(new ResponseParams(), response => m_driver.SetConfig(unitGuid, response, setConfigParams));
        }

        public ResponseMsg Disconnect(Guid unitGuid)
        {
            return Run(new ResponseParams(), response => m_driver.Disconnect(unitGuid, response));
        }

        /// <summary>Runs the driver's iterator to its end; an exception that escapes answers GENERIC_ERROR.</summary>
        private static ResponseMsg Run(ResponseParams responseParams, Func<ResponseMsg, IEnumerator<ITask>> job)
        {
            var response = new ResponseMsg(responseParams);
            try
            {
                SafeIterativeTask.Run(job(response));
            }
            catch (Exception e)
            {
                response.SetErrorInfo(StatusCode.GENERIC_ERROR, e.Message);
            }
            return response;
        }
    }
}
