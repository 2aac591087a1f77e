// Stand-ins for small shared libraries: the Lantedor and Genetec.Extensions string helpers, and the
// Cameras.Common entity types.
using System;
using UnitDriverCommon;

namespace Lantedor
{
    public static class StringExtensions
    {
        public static bool Contains(this string text, string value, StringComparison comparison)
        {
            return text.IndexOf(value, comparison) >= 0;
        }
    }
}

namespace Genetec.Extensions
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string text, string other)
        {
            return string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace Cameras.Common
{
    public enum EntityType { Unit, VideoEncoder, PtzSerial }
}

namespace Cameras.Common.Parameters
{
    public class ParamValuePairResponse
    {
        public ParameterType ParamEnum { get; set; }

        public string Value { get; set; }
    }
}
