/*
 * Builds a unit's capabilities from its configuration and then serves stream, ping, serial and
 * configuration commands for the entities in those capabilities. GetCapabilities takes one of two
 * paths: an RTSP stream URI described by the session description passed in as the optional object,
 * or a listener whose codec comes from the connection parameters. Either path enables the matching
 * video encoder, which can store an internal RTSP URI holding an "{IP}" placeholder.
 * GetCapabilities assigns Caps, so it must run before DoPostGetCapabilitiesSetup and the command
 * handlers, which all look entities up in Caps. Started streamers and serial clients are kept in
 * concurrent dictionaries keyed by entity GUID; Stop and Dispose stop and remove all registered
 * streamers.
 */
using Cameras.Common;
using Cameras.Common.Parameters;
using Genetec.Extensions;
using Genetec.Net.Streaming.Rtp;
using Genetec.Net.Streaming.Rtsp;
using Genetec.Net.Streaming.Sdp;
using Genetec.Net.Streaming.Sdp.Media;
using Microsoft.Ccr.Core;
using UnitDriverBase;
using UnitDriverBase.CCR;
using UnitDriverBase.DataReceivers;
using UnitDriversInterfaces.XmlInterface;
using UnitDriverCommon.Xml;
using XmlInterfaceHelpers = UnitDriverCommon.XmlInterfaceHelpers;
using MPEGESReorganizer;
using MPEGTSDepacketizer;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Forwarder = PacketForwarder.Forwarder;
using ConnectionType = PacketForwarder.ConnectionType;
using JPEGPacketizer;
using UnitDriverCommon;

namespace UniversalUnitDriver
{
    /// <summary>
    /// UniversalUnit class
    ///
    /// This class has the same life span as the unit it holds meta data for...
    /// </summary>
    internal class UniversalUnit : AbstractUnit
    {
        #region Private Members

        /// <summary>
        /// Used only by the ping handler, which fetches the ping URL through it and lets it fill
        /// the response.
        /// </summary>
        private HttpPageRetriever m_retriever;

        /// <summary>
        /// One client per PtzSerial sub-entity, filled in DoPostGetCapabilitiesSetup and read by
        /// the start, stop and serial data handlers.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, VirtualSerialClient> m_virtualSerialClients;

        /// <summary>
        /// Holds only streamers that were configured and started successfully; entries leave
        /// through DoSendCommand_StopStream or ReleaseStreams, which also stop and dispose them.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, Streamer> m_currentStreams;

        /// <summary>
        /// Read only by GetCapabilities, which needs it to be a SessionDescriptor when the stream
        /// URI path is used; any other value makes that path report "Couldn't retrieve sdp".
        /// </summary>
        private object m_optional;

        /// <summary>
        /// Placeholder kept in stored URIs in place of the unit's address;
        /// DoSendCommand_GetStreamUri swaps in m_connectParams.IPv4 each time it answers, so the
        /// stored value stays unchanged.
        /// </summary>
        private const string STR_DYNAMIC_IP_TAG = "{IP}";

        /// <summary>
        /// Makes a second Dispose call do nothing, so streams are not released twice and
        /// base.Dispose runs once.
        /// </summary>
        private bool m_isDisposed;

        #endregion
        #region Construction, Initialization & Destruction

        public UniversalUnit(
            ConnectParams connectParams,
            IUnitDriverCallbacks driver,
            DispatcherQueue dispatcherQueue,
            object optional)
      : base(connectParams, driver, dispatcherQueue)
        {
            // Create object that retrieves web pages
            m_retriever = new UniversalHttpPageRetriever();
            m_virtualSerialClients = new ConcurrentDictionary<Guid, VirtualSerialClient>();
            m_currentStreams = new ConcurrentDictionary<Guid, Streamer>();
            // Stored as given; its type is only checked later in GetCapabilities.
            m_optional = optional;
        }

        protected override void Dispose(bool disposing)
        {
            if (!m_isDisposed)
            {
                if (disposing)
                {
                    // Streams are released only on the disposing path, where the streamer objects
                    // can still be used.
                    ReleaseStreams();
                }

                m_isDisposed = true;
                base.Dispose(disposing);
            }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// If neither configuration path is supported, isValidUnit stays false and no error is set;
        /// Caps is still built at the end, on every path including the error ones.
        /// </summary>
        public override IEnumerator<ITask> GetCapabilities(ResponseMsg responseMsg)
        {
            bool isValidUnit = false;
            CodecType codec = CodecType.Undefined;

            if (UniversalHelpers.IsStreamUriSupported(CapsBuilder.Configuration))
            {
                Uri uri = null;
                SessionDescriptor sdp = null;
                try
                {
                    // A missing or malformed first URI (empty list, null, bad format) throws and
                    // is reported as "Couldn't parse uri"; the SDP check is then skipped.
                    uri = new Uri(m_connectParams.StreamUris[0]);

                    sdp = m_optional as SessionDescriptor;
                    if (sdp == null)
                    {
                        responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, "Couldn't retrieve sdp");
                    }
                }
                catch (Exception)
                {
                    responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, "Couldn't parse uri");
                }

                // IsOk is false after a missing SDP, so the name and codec are not set in that
                // case.
                if (uri != null && responseMsg.IsOk())
                {
                    // The host part of the stream URI becomes the unit NAME in the configuration
                    // capabilities.
                    CapsBuilder.Configuration.Capabilities.UpdateOrAdd(ParameterType.NAME, uri.Host);

                    // Only rtsp passes, in any letter case; for example an http stream URI is
                    // rejected here and no encoder is enabled.
                    if (uri.Scheme.EqualsIgnoreCase("rtsp"))
                    {
                        codec = GetCodecTypeFromSdp(sdp);
                        isValidUnit = true;
                    }
                    else
                    {
                        responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, "Scheme not supported");
                    }
                }
            }
            else if (UniversalHelpers.IsUniversalListenerSupported(CapsBuilder.Configuration))
            {
                // The listener path has no SDP, so the codec string from the connection parameters
                // decides the codec directly.
                codec = UniversalHelpers.ConvertStringToCodecType(m_connectParams.Codec);

                isValidUnit = true;
            }

            if (isValidUnit)
            {
                // NA is what GetCodecTypeFromSdp returns when there is no video media or no
                // rtpmap, and Undefined is the starting value, so both mean no usable codec.
                if (codec != CodecType.Undefined && codec != CodecType.NA) // invalid codec type
                {
                    EnableVideoEncoder(codec);
                }
                else
                {
                    responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, "Codec not found");
                }
            }

            // Must follow EnableVideoEncoder, because the built caps include the encoder instance
            // counts and internal URIs it just wrote into the configuration.
            Caps = CapsBuilder.BuildEntityCaps(UnitGuid, EntityCapsBuilder.GuidScheme.SpecificGuids, m_connectParams);

            yield break;
        }

        /// <summary>
        /// Only the first video media is examined. If any of its payload formats is MPEG-TS the
        /// answer is MPEG_TS at once; otherwise the rtpmap of its first listed format decides.
        /// </summary>
        private CodecType GetCodecTypeFromSdp(SessionDescriptor sdp)
        {
            var toReturn = CodecType.NA;
            if (sdp.VideoMedia.Count > 0)
            {
                if (sdp.VideoMedia[0].PayloadFormats.Contains(PayloadType.MpegTs))
                {
                    return CodecType.MPEG_TS;
                }
                else
                {
                    // A first format with no rtpmap entry gives null here, and the result stays
                    // NA.
                    Rtpmap rtpMap = sdp.VideoMedia[0].GetRtpmap(sdp.VideoMedia[0].PayloadFormats[0]);
                    if (rtpMap != null)
                    {
                        toReturn = UniversalHelpers.ConvertStringToCodecType(rtpMap.EncodingName);
                    }
                }
            }

            return toReturn;
        }

        /// <summary>
        /// Generic way to enable video encoder in the unitEntity caps 
        /// </summary>
        /// <param name="codecType"></param>
        private void EnableVideoEncoder(CodecType codecType)
        {
            // A configuration with no Unit sub-entity leaves every encoder untouched.
            var unitCaps = CapsBuilder.Configuration.GetSubEntityCapsConfiguration(EntityType.Unit);
            ParamValuePair codecParam;
            if (unitCaps != null)
            {
                foreach (var videoEncoderConfiguredCaps in
                    unitCaps.SubEntitiesCapsConfiguration.Where(config => config.Type == EntityType.VideoEncoder))
                {
                    if (videoEncoderConfiguredCaps.Capabilities.TryGetValue(ParameterType.VIDEO_ENCODING,
                        out codecParam))
                    {
                        // Every encoder whose configured encoding matches and whose instance count
                        // is zero is enabled; encoders already at a nonzero count keep it and get
                        // no internal URI.
                        if (XmlInterfaceHelpers.ConvertXmlCodecToCodecType(codecParam.Value) == codecType &&
                            videoEncoderConfiguredCaps.NumberOfInstances == 0)
                        {
                            videoEncoderConfiguredCaps.NumberOfInstances = 1;
                            if (UniversalHelpers.IsStreamUriSupported(CapsBuilder.Configuration))
                            {
                                // Only the stream URI path reaches this block; on the listener
                                // path IsStreamUriSupported is false, so no RTSP_URI is stored.
                                var uri = new Uri(m_connectParams.StreamUris[0]);
                                string internalUri = m_connectParams.StreamUris[0];
                                if (uri.Scheme.EqualsIgnoreCase("rtsp"))
                                {
                                    internalUri = ($"rtsp://{STR_DYNAMIC_IP_TAG}:{RtspUrl.Parse(internalUri).Port}{uri.PathAndQuery}");
                                }

                                // Stored as an internal capability, which
                                // DoSendCommand_GetStreamUri later reads for this encoder entity.
                                videoEncoderConfiguredCaps.InternalCapabilities.Add(new ParamValuePair(ParameterType.RTSP_URI, internalUri));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs on Caps, so GetCapabilities must have completed first.
        /// </summary>
        public override IEnumerator<ITask> DoPostGetCapabilitiesSetup(ResponseMsg responseMsg)
        {
            foreach (var entityCaps in Caps.GetSubEntityCapsList(EntityType.PtzSerial))
            {
                // TryAdd keeps the first client for a GUID, so a repeated call does not replace an
                // existing client.
                m_virtualSerialClients.TryAdd(entityCaps.Guid, new VirtualSerialClient(m_driverCallbacks, Caps, entityCaps, m_connectParams));
            }

            // When the configuration allows it, the user-given unit name replaces NAME in the
            // built caps.
            if (UniversalHelpers.IsUnitNameSupported(Caps.Params))
            {
                Caps.Params.UpdateOrAdd(ParameterType.NAME, m_connectParams.UnitName);
            }
            yield break;
        }


        /// <summary>
        /// Pings the unit.
        /// </summary>
        /// <param name="responseMsg">The response message.</param>
        /// <param name="sendCommandParams">The send command parameters.</param>
        /// <returns></returns>
        public override IEnumerator<ITask> DoSendCommand_Ping(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // If StaticImage URL available ping static image's server 
            string pingUrl = UniversalHelpers.GetPingUrl(m_Caps);
            // A ping URL takes precedence over a network ping. If neither applies, the response is
            // left exactly as it arrived.
            if (!string.IsNullOrEmpty(pingUrl))
            {
                SimpleHttpRequestMsg requestMsg;
                try
                {
                    // A request that can't be built reports the exception message and ends before
                    // any HTTP call is made.
                    requestMsg = new SimpleHttpRequestMsg(m_connectParams, pingUrl, null);
                }
                catch (Exception ex)
                {
                    responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, ex.Message);
                    yield break;
                }
                // GetWebPage sets the result of the ping in responseMsg.
                yield return new SafeIterativeTask(() => m_retriever.GetWebPage(requestMsg, responseMsg));
            }
            // If unit support an explicit pingURL ping this url
            else if (UniversalHelpers.IsPingUnitSupported(m_Caps))
            {
                // The retry count comes from the caps and is passed to the IPv4 ping.
                int retries = UniversalHelpers.GetNbOfPingRetries(m_Caps);
                // Exactly one of the two handlers runs: the first if the ping completes, the
                // second with the exception if it fails.
                yield return Arbiter.Choice(m_connectParams.IPv4Obj.Ping(retries),
                    delegate(EmptyValue ev) 
                    { 
                        responseMsg.ResponseParams.StatusCode = StatusCode.RESPONSE_OK;
                    },
                    delegate(Exception e) 
                    {
                        responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, e.Message);
                    }
                );
            }
        }

        /// <summary>
        /// Does the send command_ get stream URI.
        /// </summary>
        /// <param name="responseMsg">The response message.</param>
        /// <param name="sendCommandParams">The send command parameters.</param>
        /// <returns></returns>
        public override IEnumerator<ITask> DoSendCommand_GetStreamUri(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // An unknown entity GUID adds no parameter but still ends with RESPONSE_OK.
            var caps = Caps.GetSubEntityCapsFromGuid(sendCommandParams.EntityGuid);
            var responseParams = (OnCommand)responseMsg.ResponseParams;
            if (caps != null)
            {
                //Default
                var paramPair = new ParamValuePairResponse
                {
                    ParamEnum = ParameterType.STREAM_URI
                };

                // Only the PROTOCOL values listed below set a value, and only when the entity has
                // that URI. Any other protocol, or a missing PROTOCOL or URI, adds the pair with no
                // value, and the response is still reported as OK.
                if (caps.InternalParams.Contains(ParameterType.RTSP_URI) || caps.InternalParams.Contains(ParameterType.HTTP_URI))
                {
                    if (sendCommandParams.Params.Contains(ParameterType.PROTOCOL))
                    {
                        switch (sendCommandParams.Params[ParameterType.PROTOCOL].Value)
                        {
                            case "multicast_udp":
                            case "unicast_udp":
                            case "rtsp_tcp":
                                // Every URI has the "{IP}" tag replaced with the unit's current
                                // IPv4 address.
                                paramPair.Value = caps.InternalParams.TryGetValue(ParameterType.RTSP_URI, out var rtspUri) ? rtspUri.Value.Replace(STR_DYNAMIC_IP_TAG, m_connectParams.IPv4) : null;
                                break;
                            case "rtsp_http":
                            case "http":
                                // An entity can have RTSP_URI without HTTP_URI; the HTTP protocols
                                // then get a null value.
                                paramPair.Value = caps.InternalParams.TryGetValue(ParameterType.HTTP_URI, out var httpUri) ? httpUri.Value.Replace(STR_DYNAMIC_IP_TAG, m_connectParams.IPv4) : null;
                                break;
                        }
                    }
                }
                else if (caps.InternalParams.Contains(ParameterType.MJPEG_URI))
                {
                    // The MJPEG, JPEG and MOTION_JPEG URIs are tried in that order without looking
                    // at PROTOCOL, and only the first one present is used.
                    paramPair.Value = caps.InternalParams[ParameterType.MJPEG_URI].Value.Replace(STR_DYNAMIC_IP_TAG, m_connectParams.IPv4);
                }
                else if (caps.InternalParams.Contains(ParameterType.JPEG_URI))
                {
                    paramPair.Value = caps.InternalParams[ParameterType.JPEG_URI].Value.Replace(STR_DYNAMIC_IP_TAG, m_connectParams.IPv4);
                }
                else if (caps.InternalParams.Contains(ParameterType.MOTION_JPEG_URI))
                {
                    paramPair.Value = caps.InternalParams[ParameterType.MOTION_JPEG_URI].Value.Replace(STR_DYNAMIC_IP_TAG, m_connectParams.IPv4);
                }

                // Added once for each known entity, with or without a value.
                responseParams.Params.Add(paramPair);
            }

            responseParams.StatusCode = StatusCode.RESPONSE_OK;
            yield break;
        }

        /// <summary>
        /// For a video encoder, PROTOCOL is required; unicast_udp also needs DATA_PORT and starts a
        /// streamer, while multicast_udp only reports OK. Other entity types are left alone, with
        /// no change to the response.
        /// </summary>
        public override IEnumerator<ITask> DoSendCommand_StartStream(ResponseMsg responseMsg, Command sendCommandParams)
        {
            var entityCaps = Caps.GetSubEntityCapsFromGuid(sendCommandParams.EntityGuid);
            if (entityCaps == null)
            {
                responseMsg.SetErrorInfo(StatusCode.E_NOT_FOUND, "The requested stream does not exist.");
                yield break;
            }

            var entityType = entityCaps.Type;

            switch (entityType)
            {
                case EntityType.VideoEncoder:
                    if (sendCommandParams.Params.TryGetValue(ParameterType.PROTOCOL, out var transportParam))
                    {
                        if (transportParam.Value == "unicast_udp")
                        {
                            if (sendCommandParams.Params.TryGetValue(ParameterType.DATA_PORT, out var udpDataPortRequested))
                            {
                                Streamer newStreamBeingCreated = null;
                                ParamValuePairContainer newConfigToUse = null;
                                // The destination is the archiver's IPv4 address with the data
                                // port the requester asked for.
                                var udpDestination = new Forwarder(m_connectParams.ArchiverIPv4, int.Parse(udpDataPortRequested.Value), ConnectionType.Udp, null);
                                if (entityCaps.InternalParams.Contains(ParameterType.HTTP_URI))
                                {
                                    var jpegPostUrl = entityCaps.InternalParams[ParameterType.HTTP_URI].Value;
                                    jpegPostUrl = jpegPostUrl.Substring(jpegPostUrl.IndexOf(STR_DYNAMIC_IP_TAG) + STR_DYNAMIC_IP_TAG.Length);

                                    var jpegPoller = new JPEGPoller(m_connectParams, jpegPostUrl, m_dispatcherQueue, null);
                                    var packetizer = new JPEGPacketizer.JPEGPacketizer();

                                    newStreamBeingCreated = new Streamer(udpDestination, jpegPoller, packetizer);
                                    // The JPEG source is configured with the requester's
                                    // parameters, while the other sources get a container of their
                                    // own.
                                    newConfigToUse = sendCommandParams.Params;
                                }
                                else if (entityCaps.InternalParams.TryGetValue(ParameterType.RTSP_USE_TCP, out var useTcp) && bool.Parse(useTcp.Value))
                                {
                                    // An absent or false RTSP_INTERLACED_PAIR parameter means no
                                    // interlaced pair.
                                    var haveInterlacedPairToUse = entityCaps.InternalParams.TryGetValue(ParameterType.RTSP_INTERLACED_PAIR, out var haveInterlacedPair)
                                                    && bool.Parse(haveInterlacedPair.Value);
                                    var mpegTsListener = new UdpListener();
                                    var tsPacketizer = new MpegTsDepacketizer(1, haveInterlacedPairToUse);

                                    newStreamBeingCreated = new Streamer(udpDestination, mpegTsListener, tsPacketizer);

                                    // The receiver gets the connection's control port as its
                                    // DATA_PORT; the requested port is used only by the Forwarder.
                                    newConfigToUse = new ParamValuePairContainer
                                    {
                                        new ParamValuePair(ParameterType.DATA_PORT, m_connectParams.ControlPort)
                                    };
                                }
                                else if (entityCaps.InternalParams.TryGetValue(ParameterType.RTSP_USE_UDP, out var useUdp) && bool.Parse(useUdp.Value))
                                {
                                    var listener = new UdpListener();
                                    // The receiver's multicast group is the unit's own IPv4
                                    // address.
                                    listener.MulticastGroup = IPAddress.Parse(m_connectParams.IPv4);

                                    var reorganizer = new MpegEsReorganizer();

                                    newStreamBeingCreated = new Streamer(udpDestination, listener, reorganizer);

                                    newConfigToUse = new ParamValuePairContainer
                                    {
                                        new ParamValuePair(ParameterType.DATA_PORT, m_connectParams.ControlPort)
                                    };
                                }
                                else if (Caps.InternalParams.TryGetValue(ParameterType.MULTICAST_ENABLED, out var multicastEnabled) && bool.Parse(multicastEnabled.Value))
                                {
                                    var listener = new UdpListener();

                                    // The received packets are forwarded as they are
                                    newStreamBeingCreated = new Streamer(udpDestination, listener, new PassthroughPacketizer());

                                    newConfigToUse = new ParamValuePairContainer
                                    {
                                        new ParamValuePair(ParameterType.DATA_PORT, m_connectParams.ControlPort)
                                    };
                                }

                                // When no source matched, nothing is created and the response
                                // keeps whatever status it already had.
                                if (newStreamBeingCreated != null && newConfigToUse != null)
                                {
                                    var receiverConfigured = newStreamBeingCreated.SetConfig(newConfigToUse);
                                    // StartStreaming is skipped when configuration fails, and a
                                    // started streamer is refused when a stream is already
                                    // registered for this GUID. StopStreaming is only called when
                                    // configuration succeeded, then the streamer is always disposed.
                                    if (!receiverConfigured || !newStreamBeingCreated.StartStreaming() || !m_currentStreams.TryAdd(sendCommandParams.EntityGuid, newStreamBeingCreated))
                                    {
                                        if (receiverConfigured)
                                        {
                                            newStreamBeingCreated.StopStreaming();
                                        }

                                        newStreamBeingCreated.Dispose();
                                        // All three failures give the same error message.
                                        responseMsg.SetErrorInfo(StatusCode.GENERIC_ERROR, "An error occured while starting the stream.");
                                    }
                                }
                            } 
                            else
                            {
                                responseMsg.SetErrorInfo(StatusCode.E_INVALID_PARAMETER, "No port destination was found for the stream request.");
                            }
                        }
                        else if (transportParam.Value == "multicast_udp")
                        {
                            // No streamer is created for multicast; ResetToOkStatus clears any
                            // earlier error on the response.
                            responseMsg.ResetToOkStatus();
                        }
                        else
                        {
                            responseMsg.SetErrorInfo(StatusCode.E_INVALID_PARAMETER, "No implemented delivery protocol was found for the stream request.");
                        }
                    }
                    else
                    {
                        responseMsg.SetErrorInfo(StatusCode.E_INVALID_PARAMETER, "No delivery protocol was found for the stream request.");
                    }
                    break;
                case EntityType.PtzSerial:
                    // An unknown serial GUID is ignored without an error.
                    if (m_virtualSerialClients.TryGetValue(sendCommandParams.EntityGuid, out var serialClient))
                    {
                        serialClient.Start();
                    }

                    break;
            }

            yield break;
        }

        public override IEnumerator<ITask> DoSendCommand_StopStream(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // A GUID may have a serial client, a streamer, both or neither; each is stopped when
            // present, and the response is never changed.
            if (m_virtualSerialClients.TryGetValue(sendCommandParams.EntityGuid, out var serialClient))
            {
                serialClient.Stop();
            }

            // TryRemove comes first, so when two stops race, only the caller that removes the
            // streamer stops and disposes it.
            if (m_currentStreams.TryRemove(sendCommandParams.EntityGuid, out Streamer currentStream))
            {
                currentStream.StopStreaming();
                currentStream.Dispose();
            }

            yield break;
        }

        public override IEnumerator<ITask> DoSetConfig(ResponseMsg responseMsg, SetConfigParams setConfigParams)
        {
            // A GUID with no running streamer leaves the status untouched; otherwise the status
            // shows whether the new configuration was accepted.
            if (m_currentStreams.TryGetValue(setConfigParams.EntityGuid, out var streamer))
            {
                responseMsg.ResponseParams.StatusCode = streamer.SetConfig(setConfigParams.Params) ? StatusCode.RESPONSE_OK : StatusCode.GENERIC_ERROR;
            }

            yield break;
        }

        /// <summary>
        /// Does the send command_ serial data.
        /// </summary>
        /// <param name="responseMsg">The response message.</param>
        /// <param name="sendCommandParams">The send command parameters.</param>
        /// <returns></returns>
        public override IEnumerator<ITask> DoSendCommand_SerialData(ResponseMsg responseMsg, Command sendCommandParams)
        {
            // An unknown GUID sends nothing and returns without setting a status.
            if (m_virtualSerialClients.TryGetValue(sendCommandParams.EntityGuid, out var serialClient))
            {
                // Send PTZ Serial Data to the device
                yield return new SafeIterativeTask(() => serialClient.SendUsingCcr(sendCommandParams.hexData));
            }
        }

        /// <summary>
        /// Stop all running tasks
        /// </summary>
        /// <returns></returns>
        public override IEnumerator<ITask> Stop()
        {
            // Only streamers are released; serial clients stay in their dictionary.
            ReleaseStreams();

            yield break;
        }

        #endregion
        #region private methods

        private void ReleaseStreams()
        {
            // Each stream is removed before it is stopped, so a stream added during the loop stays
            // registered instead of being dropped without being stopped.
            foreach (var streamGuid in m_currentStreams.Keys)
            {
                // TryRemove can fail when a concurrent StopStream removed the entry first; that
                // caller then stops and disposes it.
                if (m_currentStreams.TryRemove(streamGuid, out var streamer))
                {
                    streamer.StopStreaming();
                    streamer.Dispose();
                }
            }
        }
        #endregion
    }
}
