using System;
using System.Xml;

using EvbeVan.CommandLine;

namespace EvbeVan.Utility
{
    /// <summary>
    /// Reads the nodes and attributes that a manifest must have.
    /// </summary>
    public static class XmlUtilityMethods
    {
        /// <summary>
        /// The child element of the parent with the given local name; throws when it is absent.
        /// </summary>
        public static XmlNode GetRequiredNode(XmlNode parent, string name)
        {
            XmlNode node = CommandLineUtility.GetElementByName(parent, name);

            // A null from the lookup means the element is absent; the exception names both the
            // element and its parent, so the manifest can be corrected.
            if (node == null)
            {
                throw new ArgumentException("The " + name + " node is required in the " + parent.LocalName + " node.");
            }

            return node;
        }

        /// <summary>
        /// The value of the node's attribute; throws when it is absent.
        /// </summary>
        public static string GetRequiredAttributeValue(XmlNode node, string name)
        {
            string value = CommandLineUtility.GetAttributeValue(node, name);

            // Only null counts as absent. An empty attribute value passes and is returned as it
            // is.
            if (value == null)
            {
                throw new ArgumentException("The " + name + " attribute is required in the " + node.LocalName + " node.");
            }

            return value;
        }
    }
}
