using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;
using System.Runtime.InteropServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Ccr.Core;

namespace UniversalUnitDriver
{
    using GeneticStatusCode = UnitDriverCommon.StatusCode;

    public class UniversalUnitDriver : UnitDriverBase.AbstractUnitDriver
    {
        /// <summary>
        /// Folder name swapped in for the build output suffix when running from a development
        /// build, so configurations load from the source tree instead of the output folder.
        /// </summary>
        private static string sourceControlRelativePath = "Video\\GenericArchiver\\GenericPlusExtension\\UnitDrivers\\UniversalUnitDriver\\DriverConfigFiles";
        private UnitDriverBase.HttpPageRetriever m_retriever;

        // Configuration Files Monitoring members
        private FileSystemWatcher m_fsWatcher;
        /// <summary>
        /// One-shot timer used to debounce reloads; it is rearmed for 3000 ms on each pass that
        /// still needs an update and stopped once a load succeeds.
        /// </summary>
        private Timer m_fsWatcherTimer;
        /// <summary>
        /// Starts true so the first watcher event always forces a full reload; set false only after
        /// every file loads without error.
        /// </summary>
        private bool m_needUpdate = true;
        /// <summary>
        /// True while a timer callback is pending, so watcher events only mark m_needUpdate instead
        /// of reloading immediately.
        /// </summary>
        private bool m_waitingForCallback;
        private bool m_isDisposed;

        // Driver Name
        /// <summary>
        /// Defines the name of this driver
        /// </summary>
        public const string UnitDriverName = "Universal";

        /// <summary>
        /// Universal Unit Driver Constructor
        /// </summary>
        public UniversalUnitDriver()
            : base() // This will cause GetUnitCapabilities() and GetDriverInfo() to be called
        {
            // Watches only top-level XML files in the same folder that LoadAllConfigurationsInto
            // reads, so the two must stay on the same path.
            m_fsWatcher = new FileSystemWatcher(GetUniversalConfigurationsPath(), "*.xml");

            m_fsWatcher.IncludeSubdirectories = false;
            m_fsWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName;
            m_fsWatcher.Changed += new FileSystemEventHandler(OnWatchedDirChanged);
            m_fsWatcher.Created += new FileSystemEventHandler(OnWatchedDirChanged);
            m_fsWatcher.Deleted += new FileSystemEventHandler(OnWatchedDirChanged);
            m_fsWatcher.Renamed += new RenamedEventHandler(OnWatchedDirRenamed);

            // Created without a due time, so it never fires until
            // LoadAllConfigurationsTimerCallBack arms it.
            m_fsWatcherTimer = new Timer(LoadAllConfigurationsTimerCallBack);
            // Populate the driver
            LoadAllConfigurationsInto(m_UnitCapabilitiesConfiguration);

            m_retriever = new UniversalHttpPageRetriever();

            // Enabled last so no change event can reach the reload path before the timer and the
            // initial dictionary exist.
            m_fsWatcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Release resources.
        /// </summary>
        /// <param name="disposing">True to release all resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Guards against a second Dispose touching already disposed watcher and timer;
            // base.Dispose is still called every time.
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    if (m_fsWatcher != null)
                    {
                        m_fsWatcher.Changed -= new FileSystemEventHandler(OnWatchedDirChanged);
                        m_fsWatcher.Created -= new FileSystemEventHandler(OnWatchedDirChanged);
                        m_fsWatcher.Deleted -= new FileSystemEventHandler(OnWatchedDirChanged);
                        m_fsWatcher.Renamed -= new RenamedEventHandler(OnWatchedDirRenamed);
                        m_fsWatcher.Dispose();
                    }

                    if (m_fsWatcherTimer != null)
                    {
                        m_fsWatcherTimer.Dispose();
                    }
                }

                // Watcher handlers check this flag, so events already queued before disposal
                // return without reloading.
                m_isDisposed = true;
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Returns the path in the drivers directory where the driver configurations are found
        /// </summary>
        /// <returns></returns>
        private string GetUniversalConfigurationsPath()
        {
            // Get the path of the dll
            string path = GetSpecificDriverAssemblyPath();

            // If this is being executed from within something like desktop client, then the path to configurations is different
            if (path.EndsWith(@"bin\Debug\Video", StringComparison.OrdinalIgnoreCase))
            {
                // Example: "C:\src\bin\Debug\Video" becomes
                // "C:\src\Video\GenericArchiver\...\DriverConfigFiles".
                path = Regex.Replace(path, @"bin\\Debug\\Video", sourceControlRelativePath, RegexOptions.IgnoreCase);
            }
            else if (path.EndsWith(@"bin\Release\Video", StringComparison.OrdinalIgnoreCase))
            {
                path = Regex.Replace(path, @"bin\\Release\\Video", sourceControlRelativePath, RegexOptions.IgnoreCase);
            }
            else
            {
                // Installed layout: configurations sit in a "Universal" subfolder next to the
                // driver assembly.
                path = path + "\\Universal";
            }

            return path;
        }

        /// <summary>
        /// Loads all unit configuration files into a dictionary
        /// Returns false if not all configurations were loaded (dictionary contains incomplete data)
        /// </summary>
        /// <param name="dictionary"></param>
        /// <returns></returns>
        private bool LoadAllConfigurationsInto(UnitDriverBase.ThreadSafeDictionary<string, UnitDriverBase.EntityCapsBuilder> dictionary)
        {
            // Throws if the folder is missing; an empty folder yields an empty dictionary and a
            // true result.
            string[] files = Directory.GetFiles(GetUniversalConfigurationsPath(), "*.xml");
            bool result = true;
            foreach (string file in files)
            {
                // Keeps loading the remaining files after a failure so the dictionary holds as
                // much as possible, but reports the set as incomplete.
                if (!LoadUnitsConfiguration(file, dictionary))
                    result = false;
            }

            return result;
        }

        /// <summary>
        /// Entry point for watcher events; several events in a burst collapse into one reload
        /// followed by timed retries.
        /// </summary>
        private void LoadAllConfigurations()
        {
            // The watcher instance doubles as the lock shared with the timer callback, so both
            // flags change together.
            lock (m_fsWatcher)
            {
                m_needUpdate = true;

                if (!m_waitingForCallback)
                {
                    // Runs the load on the watcher thread when no timer pass is pending; otherwise
                    // the pending pass picks up m_needUpdate.
                    LoadAllConfigurationsTimerCallBack(null);
                }
            }
        }

        /// <summary>
        /// Each pass rearms the timer before loading, so a failed or partial load is retried every
        /// 3 seconds until one full pass succeeds, then one extra pass stops the timer.
        /// </summary>
        private void LoadAllConfigurationsTimerCallBack(object o)
        {
            try
            {
                lock (m_fsWatcher)
                {
                    m_waitingForCallback = false;

                    if (m_needUpdate)
                    {
                        m_waitingForCallback = true;
                        // Armed before the load so a retry is scheduled even if loading throws.
                        m_fsWatcherTimer.Change(3000, Timeout.Infinite);

                        // It is possible that we find an incomplete directory because we are being notified too quickly.
                        UnitDriverBase.ThreadSafeDictionary<string, UnitDriverBase.EntityCapsBuilder> candidate = new UnitDriverBase.ThreadSafeDictionary<string, UnitDriverBase.EntityCapsBuilder>();
                      
                        // Give enough time for modification of the original directory. That way we are more likely to load everything.
                        Thread.Sleep(300);

                        // The live dictionary is replaced only when every file loaded; a partial
                        // load leaves the previous configurations in use.
                        if (LoadAllConfigurationsInto(candidate))
                        {
                            // Replace the entire dictionary
                            base.m_UnitCapabilitiesConfiguration = candidate;
                            m_needUpdate = false;
                        }
                    }
                    else
                    {
                        // Nothing left to reload, so the timer is stopped until the next watcher
                        // event.
                        m_fsWatcherTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    }
                }
            }
            catch (Exception)
            {
                // GEN-30899 Unhandled generic exception in timer callback
            }
        }

        /// <summary>
        /// OnWatchedDirRenamed
        /// </summary>
        private void OnWatchedDirRenamed(object sender, RenamedEventArgs e)
        {
            // Watcher events can still arrive on pool threads during disposal; reloading then
            // would touch a disposed timer.
            if (m_isDisposed)
            {
                return;
            }

            try
            {
                LoadAllConfigurations();
            }
            catch (Exception)
            {
                // GEN-30952 [Universal Driver] Unhandled generic exception in filesystemwatcher callback (OnWatchedDirChanged)
            }
        }

        /// <summary>
        /// OnWatchedDirChanged
        /// </summary>
        private void OnWatchedDirChanged(object sender, FileSystemEventArgs e)
        {
            if (m_isDisposed)
            {
                return;
            }

            try
            {
                LoadAllConfigurations();
            }
            catch (Exception)
            {
                // GEN-30952 [Universal Driver] Unhandled generic exception in filesystemwatcher callback (OnWatchedDirChanged)
            }
        }

        /// <summary>
        /// This function is registry and port based.
        /// It always gets the same path which is the driver folder.
        /// Instead, we need to know the path driver folder was opened from.
        /// That way we can get the configuration files from that path.
        /// </summary>
        /// <returns></returns>
        protected override string GetSpecificDriverAssemblyPath()
        {
            return GetCallingAssemblyPath();
        }

        /// <summary>
        /// Returns a disambiguator to generate a driver specific guid.
        /// This identifies the driver uniquely to avoid two drivers generating same guid.
        /// Values between 0-7999 are reserved by Security Center.
        /// </summary>
        protected override uint GetDriverGuidDisambiguator()
        {
            // Must stay outside 0-7999 and distinct from other drivers, since it is mixed into
            // every unit GUID this driver generates.
            return 8;
        }

        /// <summary>
        /// Definition of an anonymous delegate type that receives a SessionDescriptor.
        /// </summary>
        private delegate void SessionDescriptorReturn(Genetec.Net.Streaming.Sdp.SessionDescriptor sdp);

        public override bool DriverCreatesCaps { get { return false; } }

        /// <summary>
        /// Unit Driver Name
        /// </summary>
        public override string DriverName
        {
            get { return UnitDriverName; } 
        }

        /// <summary>
        /// Create an instance of a specialized unit object
        /// </summary>
        protected override UnitDriverBase.AbstractUnit CreateUnit(UnitDriverCommon.ConnectParams connectParams, object optional)
        {
            return new UniversalUnit(connectParams, m_comAdapter, m_dispatcherQueue, optional);
        }

        /// <summary>
        /// Connect to the device.
        /// First we try to find the PingUrl
        /// If that does not exist and PingUnit is supported, we simply try to ping it
        /// If stream URIs are supported, we also issue a DESCRIBE to retrieve the SDP
        /// </summary>
        public override IEnumerator<ITask> Connect(Guid unitGuid, UnitDriverCommon.ConnectParams connectParams, UnitDriverBase.ResponseMsg responseMsg)
        {
            // Returns null when no loaded XML describes this model, which ends the connect with
            // DEVICE_MODEL_UNKNOWN.
            var configuration = GetUnitCapabilitiesConfiguration(connectParams.ModelName);

            if (configuration == null)
            {
                // 11 = Device model is unknown to driver
                responseMsg.ResponseParams.StatusCode = GeneticStatusCode.DEVICE_MODEL_UNKNOWN;
                yield break;
            }

            string connectUrl = UniversalHelpers.GetPingUrl(configuration.Configuration);
            // The check page takes precedence; ping runs only when no ping URL is configured, and
            // with neither the unit is not contacted before the SDP step.
            if(!string.IsNullOrEmpty(connectUrl))
            {
                yield return new UnitDriverBase.SafeIterativeTask(
                    delegate
                    {
                        return this.ConnectToUrl(connectParams, connectUrl, responseMsg);
                    }
                    );
            }
            else if(UniversalHelpers.IsPingUnitSupported(configuration.Configuration))
            {
                yield return new UnitDriverBase.SafeIterativeTask(
                    delegate
                    {
                        return this.PingUnit(connectParams, responseMsg);
                    }
                    );
            }

            // If DESCRIBE is supported, we issue a DESCRIBE command to the URL in order to retrieve source<X> information.
            Genetec.Net.Streaming.Sdp.SessionDescriptor sdp = null;
            // Runs after the reachability check whatever its result; RetrieveSdp only parses when
            // responseMsg is still OK.
            if (UniversalHelpers.IsStreamUriSupported(configuration.Configuration))
            {
                yield return new UnitDriverBase.SafeIterativeTask(
                    delegate
                    {
                        return this.RetrieveSdp(
                            connectParams,
                            responseMsg,
                            delegate(Genetec.Net.Streaming.Sdp.SessionDescriptor sdpReturn)
                            {
                                // Captured into the outer local so the final step can pass the
                                // SDP, or null, to ProcessConnectResponse.
                                sdp = sdpReturn;
                            });
                    }
                    );
            }

            yield return new UnitDriverBase.SafeIterativeTask(
                delegate
                {
                    return base.ProcessConnectResponse(unitGuid, connectParams, responseMsg, 
                        GenerateGuid(connectParams, configuration), 
                        connectParams.ModelName, sdp);
                }
                );
        }

        /// <summary>
        /// Issues an RTSP DESCRIBE on the first stream URI and returns the parsed SDP through the callback
        /// </summary>
        private IEnumerator<ITask> RetrieveSdp(UnitDriverCommon.ConnectParams connectParams, UnitDriverBase.ResponseMsg responseMsg, SessionDescriptorReturn sdpReturn)
        {
            // Credentials come from the connect parameters, so a 401 below means those credentials
            // were refused.
            var rtsp = new Genetec.Net.Streaming.Rtsp.Client.RtspClient("UniversalDriver");
            rtsp.DefaultAuthenticationUser = connectParams.UserName;
            rtsp.DefaultAuthenticationPassword = connectParams.Password;

            // Call rtsp.Describe
            Genetec.Net.Streaming.Rtsp.RtspUrl url = Genetec.Net.Streaming.Rtsp.RtspUrl.Parse(connectParams.StreamUris[0]); 
            
            string strSdp = null;
            yield return Arbiter.Choice(
                UnitDriverBase.CCR.ApmToCcrAdapters.Describe(rtsp, url),

                // URL exists and the sdp is potentially usable. 
                delegate(Genetec.Net.Streaming.Rtsp.Client.RtspRequestStatus result)
                {
                    // Any status other than 200 and 401 is reported as UNIT_NOT_FOUND.
                    if (result.Status == 200)
                    {
                        strSdp = result.SDP;
                    }
                    else if (result.Status == 401)
                    {
                        responseMsg.SetErrorInfo(UnitDriverCommon.StatusCode.ACCESS_DENIED, result.ErrorMessage);
                    }
                    else
                    {
                        responseMsg.SetErrorInfo(UnitDriverCommon.StatusCode.UNIT_NOT_FOUND, result.ErrorMessage);
                    }
                },

                // Failed,  
                delegate(Exception e)
                {
                    responseMsg.SetErrorInfo(UnitDriverCommon.StatusCode.UNIT_NOT_FOUND, e.Message);
                }
                );

            // Convert the SDP into a usable class.
            Genetec.Net.Streaming.Sdp.SessionDescriptor sdp = null;
            // Parsing is skipped when this or an earlier step set an error, so strSdp is never
            // parsed while null from a failed DESCRIBE.
            if (responseMsg.IsOk())
            {
                sdp = Genetec.Net.Streaming.Sdp.SessionDescriptor.Parse(strSdp);
            }

            // Call the call back with the newly computed SDP.  Even if null.
            sdpReturn?.Invoke(sdp);
        }

        private Guid GenerateGuid(UnitDriverCommon.ConnectParams connectParams, UnitDriverBase.EntityCapsBuilder configuration)
        {
            // The ID comes from the first stream URI, else the unit name, else IP and control
            // port, so it stays stable while that source is unchanged.
            if (UniversalHelpers.IsStreamUriSupported(configuration.Configuration))
            {
                return UnitDriverBase.CommonGuidHelpers.GenerateGuidFromString(connectParams.StreamUris[0], GetDriverGuidDisambiguator());
            }
            else if (UniversalHelpers.IsUnitNameSupported(configuration.Configuration))
            {
                return UnitDriverBase.CommonGuidHelpers.GenerateGuidFromString(connectParams.UnitName, GetDriverGuidDisambiguator());
            }

            return UnitDriverBase.CommonGuidHelpers.GenerateGuidFromIpAddrAndPort(
                GetDriverGuidDisambiguator(),
                connectParams.IPv4Obj,
                connectParams.ControlPort);
        }

        private IEnumerator<ITask> ConnectToUrl(UnitDriverCommon.ConnectParams connectParams, string connectUrl, UnitDriverBase.ResponseMsg responseMsg)
        {
            UnitDriverBase.SimpleHttpRequestMsg requestMsg = null;
            try
            {
                // A malformed URL or connect parameters throw here and are reported as
                // UNIT_NOT_FOUND rather than escaping the iterator.
                requestMsg = new UnitDriverBase.SimpleHttpRequestMsg(connectParams, connectUrl);
            }
            catch ( Exception e )
            {
                responseMsg.SetErrorInfo(UnitDriverCommon.StatusCode.UNIT_NOT_FOUND, e.Message);
                yield break;
            }

            yield return new UnitDriverBase.SafeIterativeTask(
                delegate
                {
                    return this.m_retriever.GetWebPage(requestMsg, responseMsg);
                }
                );
        }

        private IEnumerator<ITask> PingUnit(UnitDriverCommon.ConnectParams connectParams, UnitDriverBase.ResponseMsg responseMsg)
        {
            yield return Arbiter.Choice(
                UnitDriverBase.CCR.ApmToCcrAdapters.Ping(connectParams.IPv4Obj, 0),
                delegate(EmptyValue ev)
                {
                    // Success is set explicitly since the ping result carries no status of its
                    // own.
                    responseMsg.ResponseParams.StatusCode = GeneticStatusCode.OK;
                },
                delegate(Exception e)
                {
                    responseMsg.SetErrorInfo(UnitDriverCommon.StatusCode.UNIT_NOT_FOUND, e.Message);
                }
                );
        }
    }
}
