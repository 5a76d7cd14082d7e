using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Tvt.XmlHelp
{
    /// <summary>
    /// Small editors for the XML files exchanged with the E-Service client. Every edit loads the
    /// file, changes it and saves it again; a failure is reported by the return value, never thrown.
    /// </summary>
    public static class XmlHelp
    {
        private static readonly object sync = new object();

        /// <summary>The E-Service result file (search result or install result).</summary>
        public static string StrXmlFileForEService { get; set; }

        /// <summary>The E-Service search progress file.</summary>
        public static string StrProgressFileForEService { get; set; }

        /// <summary>The file in which the E-Service client lists the packages to install.</summary>
        public static string StrPackageToInstallForEService { get; set; }

        /// <summary>
        /// True when the folder of <paramref name="filePath"/> exists or could be created.
        /// </summary>
        public static bool CreateXmlFolder(string filePath)
        {
            try
            {
                string folder = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes a new file holding an XML declaration with <paramref name="encoding"/> (and
        /// <paramref name="standalone"/> when given) and an empty element <paramref name="rootName"/>,
        /// replacing any earlier file. Returns false when the file cannot be written.
        /// </summary>
        public static bool CreateXmlDocument(string filePath, string rootName, string encoding, string standalone = null)
        {
            lock (sync)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.AppendChild(doc.CreateXmlDeclaration("1.0", encoding, standalone));
                    doc.AppendChild(doc.CreateElement(rootName));
                    doc.Save(filePath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Appends an element <paramref name="nodeName"/> under the first element named
        /// <paramref name="parentName"/>: with <paramref name="attributes"/> when
        /// <paramref name="withAttributes"/> is set, with <paramref name="innerText"/> when not null,
        /// with one child element per entry of <paramref name="childElements"/> (name, text), and
        /// with the attributes of <paramref name="childAttributes"/> set on the child of that name.
        /// Returns false when the file or the parent element is missing or the file cannot be saved.
        /// </summary>
        public static bool InsertNode(string filePath, string parentName, string nodeName, bool withAttributes,
            Dictionary<string, string> attributes, string innerText, Dictionary<string, string> childElements,
            Dictionary<string, Dictionary<string, string>> childAttributes)
        {
            lock (sync)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);
                    XmlNode parent = doc.GetElementsByTagName(parentName)[0];
                    if (parent == null)
                    {
                        return false;
                    }
                    XmlElement node = doc.CreateElement(nodeName);
                    if (withAttributes && attributes != null)
                    {
                        foreach (KeyValuePair<string, string> a in attributes)
                        {
                            node.SetAttribute(a.Key, a.Value);
                        }
                    }
                    if (innerText != null)
                    {
                        node.InnerText = innerText;
                    }
                    if (childElements != null)
                    {
                        foreach (KeyValuePair<string, string> c in childElements)
                        {
                            XmlElement child = doc.CreateElement(c.Key);
                            child.InnerText = c.Value ?? string.Empty;
                            node.AppendChild(child);
                        }
                    }
                    if (childAttributes != null)
                    {
                        foreach (KeyValuePair<string, Dictionary<string, string>> c in childAttributes)
                        {
                            XmlElement child = node[c.Key];
                            if (child == null)
                            {
                                child = (XmlElement)node.AppendChild(doc.CreateElement(c.Key));
                            }
                            foreach (KeyValuePair<string, string> a in c.Value)
                            {
                                child.SetAttribute(a.Key, a.Value);
                            }
                        }
                    }
                    parent.AppendChild(node);
                    doc.Save(filePath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Sets the text of the first element <paramref name="nodeName"/> under the first element
        /// <paramref name="parentName"/>. Returns false when the file or either element is missing
        /// or the file cannot be saved.
        /// </summary>
        public static bool UpdateNode(string filePath, string parentName, string nodeName, string innerText)
        {
            lock (sync)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(filePath);
                    XmlNode parent = doc.GetElementsByTagName(parentName)[0];
                    XmlElement node = parent == null ? null : parent[nodeName];
                    if (node == null)
                    {
                        return false;
                    }
                    node.InnerText = innerText ?? string.Empty;
                    doc.Save(filePath);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
