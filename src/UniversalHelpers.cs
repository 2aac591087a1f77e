/*
 * Maps free-form codec names to CodecType values and reads ping, stream-URI, listener and
 * unit-name settings from capability containers. Public overloads take an EntityCapsConfiguration
 * or an EntityCaps and unwrap each into its public and internal ParamValuePairContainer, which
 * private overloads then search. Settings are stored as strings, parsed with bool.Parse or
 * int.Parse, and fall back to a fixed default when the parameter is absent.
 */
using System;
using Lantedor;
using UnitDriverCommon;

namespace UniversalUnitDriver
{
    internal class UniversalHelpers
    {
        public static CodecType ConvertStringToCodecType(string codecString)
        {
            // A null input becomes an empty string, so it yields Undefined instead of throwing;
            // stripping dots, dashes and spaces lets "H.265", "h-264" or "MPEG 4" match.
            var codecTypeString = codecString?.Replace(".", string.Empty) ?? string.Empty;
            codecTypeString = codecTypeString.Replace("-", string.Empty);
            codecTypeString = codecTypeString.Replace(" ", string.Empty);

            var type = CodecType.Undefined;
            // H265 is tested first, so a cleaned string naming both codecs, such as "H264/H265",
            // resolves to H265.
            if (codecTypeString.Contains("H265", StringComparison.InvariantCultureIgnoreCase) ||
                codecTypeString.Contains("HEVC", StringComparison.InvariantCultureIgnoreCase))
            {
                type = CodecType.H265;
            }
            else if (codecTypeString.Contains("H264", StringComparison.InvariantCultureIgnoreCase))
            {
                type = CodecType.H264;
            }
            else if (codecTypeString.Contains("MPEG4", StringComparison.InvariantCultureIgnoreCase) || codecTypeString.Contains("MP4VES", StringComparison.InvariantCultureIgnoreCase))
            {
                type = CodecType.MP4V;
            }
            else if (codecTypeString.Contains("JPEG", StringComparison.InvariantCultureIgnoreCase))
            {
                type = CodecType.Jpeg;
            }

            // Unrecognised names, for example "VP8", return Undefined.
            return type;
        }

        public static string GetPingUrl(EntityCapsConfiguration capsConfig)
        {
            return GetPingUrl(capsConfig.Capabilities, capsConfig.InternalCapabilities);
        }

        public static string GetPingUrl(EntityCaps caps)
        {
            return GetPingUrl(caps.Params, caps.InternalParams);
        }

        /// <summary>
        /// The internal PingUnitUrl wins over the public UniversalIPMethodVideoSlot value; when
        /// neither is present the result is an empty string.
        /// </summary>
        private static string GetPingUrl(ParamValuePairContainer capabilities, ParamValuePairContainer internalCapabilities)
        {
            var pingUrl = string.Empty;
            if (internalCapabilities.Contains(ParameterType.PingUnitUrl))
            {
                pingUrl = internalCapabilities[ParameterType.PingUnitUrl].Value;
            }
            else if (capabilities.Contains(ParameterType.UniversalIPMethodVideoSlot))
            {
                pingUrl = capabilities[ParameterType.UniversalIPMethodVideoSlot].Value;
            }
            return pingUrl;
        }

        public static bool IsPingUnitSupported(EntityCapsConfiguration capsConfig)
        {
            return IsPingUnitSupported(capsConfig.InternalCapabilities);
        }

        public static bool IsPingUnitSupported(EntityCaps caps)
        {
            return IsPingUnitSupported(caps.InternalParams);
        }

        public static bool IsStreamUriSupported(EntityCapsConfiguration caps)
        {
            var isStreamUriSupported = false;
            if (caps.InternalCapabilities.Contains(ParameterType.OverridesGetStreamUri))
            {
                // bool.Parse accepts "true" or "False" in any case, but any other text throws a
                // FormatException to the caller.
                isStreamUriSupported = bool.Parse(caps.InternalCapabilities[ParameterType.OverridesGetStreamUri].Value);
            }
            return isStreamUriSupported;
        }

        public static bool IsUniversalListenerSupported(EntityCapsConfiguration caps)
        {
            var isUniversalListenerSupported = false;
            if (caps.InternalCapabilities.Contains(ParameterType.OverridesGetListenerParams))
            {
                isUniversalListenerSupported = bool.Parse(caps.InternalCapabilities[ParameterType.OverridesGetListenerParams].Value);
            }
            return isUniversalListenerSupported;
        }

        public static bool IsUnitNameSupported(EntityCapsConfiguration caps)
        {
            return IsUnitNameSupported(caps.Capabilities);
        }

        /// <summary>
        /// Reads the public container, unlike the ping and override checks, which read internal
        /// capabilities.
        /// </summary>
        public static bool IsUnitNameSupported(ParamValuePairContainer caps)
        {
            var isUnitNameSupported = false;
            if (caps.Contains(ParameterType.SupportsUnitName))
            {
                isUnitNameSupported = bool.Parse(caps[ParameterType.SupportsUnitName].Value);
            }
            return isUnitNameSupported;
        }

        private static int GetNbOfPingRetries(ParamValuePairContainer capabilities, ParamValuePairContainer internalCapabilities)
        {
            // With no PingUnitRetryCount entry the count is 0; a non-numeric value makes int.Parse
            // throw.
            var nbOfPingRetries = 0;
            if (internalCapabilities.Contains(ParameterType.PingUnitRetryCount))
            {
                nbOfPingRetries = int.Parse(internalCapabilities[ParameterType.PingUnitRetryCount].Value);
            }
            return nbOfPingRetries;
        }

        public static int GetNbOfPingRetries(EntityCaps caps)
        {
            return GetNbOfPingRetries(caps.Params, caps.InternalParams);
        }

        private static bool IsPingUnitSupported(ParamValuePairContainer internalCapabilities)
        {
            // Defaults to true, so ping stays enabled unless PingUnitSupported is present and
            // parses to false.
            var isPingUnitSupported = true;
            if (internalCapabilities.Contains(ParameterType.PingUnitSupported))
            {
                isPingUnitSupported = bool.Parse(internalCapabilities[ParameterType.PingUnitSupported].Value);
            }
            return isPingUnitSupported;
        }
    }
}
