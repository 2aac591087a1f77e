// The host's part: stands in for the video archiver that loads the driver (COM activation aside).
// One request a line on stdin; see README.md for the commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Cameras.Common.Parameters;
using UnitDriverBase;
using UnitDriverCommon;
using UnitDriversInterfaces;
using UnitDriversInterfaces.XmlInterface;

namespace UniversalUnitDriver.Host
{
    /// <summary>
    /// Reads one request per stdin line and sends it to a single driver adapter; the connected
    /// unit's GUID and the last listed capabilities are kept between requests, so `connect` comes
    /// first, then `caps`, and only then requests that take an entity number.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// One adapter serves the whole run, and every request except `info` goes through it.
        /// </summary>
        private static readonly IUnitDriver Driver = new UniversalUnitDriverComAdapter();
        /// <summary>
        /// Entities from the last capabilities listing, in the order PrintCaps printed them, so an
        /// entity number typed in a request is an index into this list.
        /// </summary>
        private static readonly List<EntityCaps> Entities = new List<EntityCaps>();
        /// <summary>
        /// GUID of the latest `connect`; until then it is Guid.Empty.
        /// </summary>
        private static Guid s_unit;

        public static void Main()
        {
            string line;
            // The loop stops at the end of input or at a line that reads `quit` once trimmed.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Only spaces separate words, and repeated spaces yield no empty words.
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A bad request, such as one with too few words or an unparsable number, prints
                // its error message, and the loop goes on to the next line.
                try
                {
                    if (words.Length > 0)
                        Handle(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                }
            }
            // Environment.Exit ends the process even if foreground threads are still running.
            Environment.Exit(0);
        }

        private static void Handle(string[] words)
        {
            switch (words[0])
            {
                case "info":
                    string name, version, path, driverGuid, discoveryGuid;
                    // Driver information comes from its own object, not from the Driver adapter.
                    var info = new UniversalUnitDriverInfo();
                    info.GetDriverInfo(out name, out version, out path);
                    info.GetDriverGuid(out driverGuid);
                    info.GetDriverDiscoveryGuid(out discoveryGuid);
                    Console.WriteLine("name={0} version={1} path={2}\ndriverGuid={3} discoveryGuid={4}", name, version, path, driverGuid, discoveryGuid ?? "null");
                    break;
                case "connect":
                    // Form: `connect <model> <ip> Name=Value...`; the value is split at the first
                    // '=' only, so it may itself contain '='.
                    var connectParams = new ConnectParams { ModelName = words[1], IPv4 = words[2] };
                    foreach (var setting in words.Skip(3).Select(w => w.Split(new[] { '=' }, 2)))
                    {
                        // StreamUri may be given several times, and each one is appended.
                        if (setting[0] == "StreamUri")
                            connectParams.StreamUris.Add(setting[1]);
                        else
                        {
                            // Any other name must be a ConnectParams property; Convert.ChangeType
                            // turns the text into that property's type, for example "8080" into an
                            // int.
                            var property = typeof(ConnectParams).GetProperty(setting[0]);
                            property.SetValue(connectParams, Convert.ChangeType(setting[1], property.PropertyType));
                        }
                    }
                    // Each connect uses a fresh GUID, so later requests address only this unit,
                    // and the old entity numbers are dropped.
                    s_unit = Guid.NewGuid();
                    Entities.Clear();
                    Print(Driver.Connect(s_unit, connectParams));
                    break;
                case "caps":
                    EntityCaps caps;
                    Print(Driver.GetCapabilities(s_unit, out caps));
                    // Cleared after the call and refilled by PrintCaps; when caps is null the list
                    // stays empty, and every entity number then gives Guid.Empty.
                    Entities.Clear();
                    if (caps != null)
                        PrintCaps(caps, string.Empty);
                    break;
                case "ping":
                    // Pings entity 0, the root that PrintCaps adds first, or Guid.Empty before any
                    // `caps`.
                    Print(Send(CommandType.Ping, Entities.Count > 0 ? Entities[0].Guid : Guid.Empty, new string[0]));
                    break;
                case "uri":
                    // Form: `uri <entity> <protocol>`; the protocol travels as a PROTOCOL
                    // parameter.
                    Print(Send(CommandType.GetStreamUri, Entity(words[1]), new[] { "PROTOCOL=" + words[2] }));
                    break;
                case "start":
                    Print(Send(CommandType.StartStream, Entity(words[1]), words.Skip(2)));
                    break;
                case "config":
                    Print(Driver.SetConfig(s_unit, new SetConfigParams { EntityGuid = Entity(words[1]), Params = Params(words.Skip(2)) }));
                    break;
                case "serial":
                    // Serial data travels as hex text in hexData rather than in Params, so this
                    // request skips Send.
                    var command = new Command { Type = CommandType.SerialData, EntityGuid = Entity(words[1]), hexData = words[2] };
                    Print(Driver.SendCommand(s_unit, command));
                    break;
                case "stop":
                    Print(Send(CommandType.StopStream, Entity(words[1]), new string[0]));
                    break;
                case "disconnect":
                    Print(Driver.Disconnect(s_unit));
                    break;
                default:
                    Console.WriteLine("unknown request: " + words[0]);
                    break;
            }
        }

        /// <summary>
        /// A number at or past the end of the list gives Guid.Empty instead of throwing; text that
        /// is not a number throws and is reported by Main.
        /// </summary>
        private static Guid Entity(string number)
        {
            int index = int.Parse(number);
            return index < Entities.Count ? Entities[index].Guid : Guid.Empty;
        }

        /// <summary>
        /// Each setting is Name=Value, where Name is a ParameterType member name (case-sensitive)
        /// or its number, since Enum.Parse accepts both.
        /// </summary>
        private static ParamValuePairContainer Params(IEnumerable<string> settings)
        {
            var container = new ParamValuePairContainer();
            foreach (var setting in settings.Select(s => s.Split(new[] { '=' }, 2)))
                container.Add(new ParamValuePair((ParameterType)Enum.Parse(typeof(ParameterType), setting[0]), setting[1]));
            return container;
        }

        private static ResponseMsg Send(CommandType type, Guid entity, IEnumerable<string> settings)
        {
            return Driver.SendCommand(s_unit, new Command { Type = type, EntityGuid = entity, Params = Params(settings) });
        }

        /// <summary>
        /// Only OnCommand answers carry result parameters; other answers print just the status
        /// name, its number and the error message.
        /// </summary>
        private static void Print(ResponseMsg response)
        {
            var answer = response.ResponseParams;
            Console.WriteLine("status={0} ({1}) {2}", answer.StatusCode, (int)answer.StatusCode, answer.ErrorMessage);
            foreach (ParamValuePairResponse pair in (answer as OnCommand)?.Params ?? new List<ParamValuePairResponse>())
                Console.WriteLine("  {0}={1}", pair.ParamEnum, pair.Value);
        }

        /// <summary>
        /// Prints depth-first, each level indented two more spaces; the number shown is
        /// Entities.Count before the Add, so it equals the entity's index, e.g. root [0], its first
        /// sub-entity [1].
        /// </summary>
        private static void PrintCaps(EntityCaps caps, string indent)
        {
            Console.WriteLine("{0}[{1}] {2} {3}", indent, Entities.Count, caps.Type, caps.Guid);
            Entities.Add(caps);
            foreach (var pair in caps.Params)
                Console.WriteLine("{0}    {1}={2}", indent, pair.ParamEnum, pair.Value);
            foreach (var pair in caps.InternalParams)
                Console.WriteLine("{0}    (internal) {1}={2}", indent, pair.ParamEnum, pair.Value);
            foreach (var sub in caps.SubEntities)
                PrintCaps(sub, indent + "  ");
        }
    }
}
