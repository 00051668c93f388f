using System;
using System.Globalization;
using System.Xml;

namespace EvbeVan.CommandLine
{
    /// <summary>
    /// Helpers for reading the command line, the manifest's nodes and the report's values.
    /// </summary>
    public static partial class CommandLineUtility
    {
        /// <summary>
        /// The first child element of the parent with the given local name, whatever its namespace; null when there is none.
        /// </summary>
        public static XmlNode GetElementByName(XmlNode parent, string name)
        {
            foreach (XmlNode child in parent.ChildNodes)
            {
                // Only element nodes are checked, so text, comments and white space between
                // elements are skipped. LocalName ignores any prefix, so "bw:TargetData" and
                // "TargetData" both match "TargetData".
                if (child.NodeType == XmlNodeType.Element && child.LocalName == name)
                {
                    return child;
                }
            }

            return null;
        }

        public static bool HasAttribute(XmlNode node, string name)
        {
            // An attribute that is present with an empty value still counts, because only null
            // means absent.
            return GetAttributeValue(node, name) != null;
        }

        /// <summary>
        /// The value of the node's attribute; null when the node does not have it.
        /// </summary>
        public static string GetAttributeValue(XmlNode node, string name)
        {
            // Attributes is null for nodes that are not elements, such as text nodes.
            XmlAttribute attribute = node.Attributes == null ? null : node.Attributes[name];

            return attribute == null ? null : attribute.Value;
        }

        /// <summary>
        /// The attribute's true or false, in any case; the default when it is absent or not a boolean.
        /// </summary>
        public static bool GetAttributeBooleanValue(XmlNode node, string name, bool defaultValue)
        {
            return ToBoolean(GetAttributeValue(node, name), defaultValue);
        }

        public static int ToInt32(string value, int defaultValue)
        {
            int result;

            // The invariant culture keeps parsing independent of the machine's locale. "1,000" and
            // "1.5" are not integers here and give the default.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        public static bool ToBoolean(string value, bool defaultValue)
        {
            bool result;

            // Only "true" or "false" in any case, with surrounding white space, are accepted. "1"
            // and "yes" give the default.
            return bool.TryParse(value, out result) ? result : defaultValue;
        }

        public static double ToDouble(string value, double defaultValue)
        {
            double result;

            // The invariant culture reads "1.5" as one and a half. NumberStyles.Float allows no
            // thousands separator, so "1,5" gives the default.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : defaultValue;
        }

        /// <summary>
        /// An ISO 8601 date or date-time, as the reports write them. A date-time with Z or an offset is
        /// converted to UTC; the result has no kind, as a SQL Server datetime has none.
        /// The default when the value is empty or not ISO 8601.
        /// </summary>
        public static DateTime ToDateTimeFromISO8601(string value, DateTime defaultValue)
        {
            DateTime result;
            // The F specifiers allow zero to seven fraction digits. K accepts Z, an offset or
            // nothing, so times with no zone also parse.
            string[] formats = new string[] { "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd'T'HH:mmK" };

            // A null value makes TryParseExact fail, which gives the default. With a zone, the
            // time is shifted to UTC: 10:30+02:00 becomes 08:30. With no zone, the time is kept as
            // written.
            if (!DateTime.TryParseExact(value == null ? null : value.Trim(), formats, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out result))
            {
                return defaultValue;
            }

            // This drops the Utc kind set by AdjustToUniversal.
            return DateTime.SpecifyKind(result, DateTimeKind.Unspecified);
        }

        /// <summary>
        /// The -m argument with the white space and double quotes around it trimmed.
        /// </summary>
        public static string SanitizeInputManifestXmlFilename(string manifestXmlFile)
        {
            // The white space is trimmed first so that surrounding quotes are reached: ` "a b.xml"
            // ` becomes a b.xml.
            return manifestXmlFile.Trim().Trim('"');
        }
    }
}
