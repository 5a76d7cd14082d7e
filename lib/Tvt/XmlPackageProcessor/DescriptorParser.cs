/*
 * Builds a Package from a descriptor XML file by reading the root Package element's attributes and
 * the first child element of each expected name. Parse does all the work and calls small helpers,
 * each of which looks up one child of the root by name. When that child is absent, a helper
 * returns null or an empty array, so optional sections leave their defaults. Enum names are parsed
 * ignoring case, the expiry date must match a fixed pattern, and file sizes must be invariant
 * integers, so a bad value throws out of Parse rather than being skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// Reads a package descriptor file into a <see cref="Package"/>. Format:
    /// <code>
    /// &lt;Package id="" version="" hide="false"&gt;
    ///   &lt;Title&gt;&lt;Desc id="ENUS"&gt;text&lt;/Desc&gt;&lt;/Title&gt;   (also Summary, OfferRadio1, OfferRadio2)
    ///   &lt;Severity type="CRITICAL"/&gt; &lt;Reboot type="RebootRequired"/&gt; &lt;PackageType type="driver"/&gt;
    ///   &lt;ExpirationDate&gt;2030-12-31&lt;/ExpirationDate&gt;
    ///   &lt;MachineTypes&gt;&lt;MachineType&gt;20AB&lt;/MachineType&gt;&lt;/MachineTypes&gt;
    ///   &lt;Detection key="SOFTWARE\..." value="Version"/&gt;
    ///   &lt;Install&gt;command&lt;/Install&gt; &lt;ManualInstall&gt;command&lt;/ManualInstall&gt;
    ///   &lt;Files&gt;&lt;Installer name="" size=""/&gt;&lt;Readme .../&gt;&lt;License .../&gt;&lt;External .../&gt;&lt;/Files&gt;
    ///   &lt;Coreqs&gt;&lt;Id&gt;x&lt;/Id&gt;&lt;/Coreqs&gt; &lt;Children&gt;&lt;Id&gt;y&lt;/Id&gt;&lt;/Children&gt;
    /// &lt;/Package&gt;
    /// </code>
    /// </summary>
    public static class DescriptorParser
    {
        /// <summary>
        /// Parses the descriptor file; throws XmlException/FormatException/ArgumentException when
        /// it is not a valid descriptor.
        /// </summary>
        public static Package Parse(string path)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            // GetAttribute returns an empty string for a missing attribute, so a descriptor
            // without an id fails here, just as one with the wrong root name does.
            if (root == null || root.Name != "Package" || string.IsNullOrEmpty(root.GetAttribute("id")))
            {
                throw new FormatException("Not a package descriptor: " + path);
            }
            Package p = new Package();
            p.Id = root.GetAttribute("id");
            p.Version = root.GetAttribute("version");
            p.InstalledVersion = string.Empty;
            // Hide is set only by "true" in any letter case; a missing or different value gives
            // false.
            p.Hide = "true".Equals(root.GetAttribute("hide"), StringComparison.OrdinalIgnoreCase);
            // Title and Summary always get an object, with no texts when absent, while OfferRadio1
            // and OfferRadio2 stay null when their elements are missing.
            p.Title = ReadDescs(root, "Title") ?? new DescsElement { Descs = new TextElement[0] };
            p.Summary = ReadDescs(root, "Summary") ?? new DescsElement { Descs = new TextElement[0] };
            p.OfferRadio1 = ReadDescs(root, "OfferRadio1");
            p.OfferRadio2 = ReadDescs(root, "OfferRadio2");
            // Severity defaults to NONE, but Reboot and PackageType stay null unless their
            // elements are present.
            p.Severity = new SeverityElement { Type = SeverityType.NONE };
            string type = TypeOf(root, "Severity");
            if (type != null)
            {
                // A name not in the enum throws ArgumentException, and so does an element whose
                // type attribute is missing, because that yields an empty string.
                p.Severity.Type = (SeverityType)Enum.Parse(typeof(SeverityType), type, true);
            }
            type = TypeOf(root, "Reboot");
            if (type != null)
            {
                p.Reboot = new RebootElement { Type = (RebootType)Enum.Parse(typeof(RebootType), type, true) };
            }
            type = TypeOf(root, "PackageType");
            if (type != null)
            {
                p.PackageType = new PackageTypeElement { Type = (PackageType)Enum.Parse(typeof(PackageType), type, true) };
            }
            string expires = Text(root, "ExpirationDate");
            // A missing date means the package never expires. The exact pattern accepts
            // "2030-12-31" but throws FormatException for "2030-1-5".
            p.ExpirationDate = expires == null ? DateTime.MaxValue : DateTime.ParseExact(expires, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            p.MachineTypes = List(root, "MachineTypes");
            p.CoreqIds = List(root, "Coreqs");
            p.ChildIds = List(root, "Children");
            // Key and value stay null when there is no Detection element, but become empty strings
            // when the element exists without those attributes.
            XmlElement detect = root["Detection"];
            if (detect != null)
            {
                p.DetectKey = detect.GetAttribute("key");
                p.DetectValue = detect.GetAttribute("value");
            }
            p.InstallCommand = Text(root, "Install");
            p.ManualInstall = Text(root, "ManualInstall");
            p.Files = new FilesElement
            {
                Installers = ReadFiles(root, "Installer"),
                Readmes = ReadFiles(root, "Readme"),
                Licenses = ReadFiles(root, "License"),
                Externals = ReadFiles(root, "External")
            };
            return p;
        }

        private static string TypeOf(XmlElement root, string name)
        {
            XmlElement e = root[name];
            return e == null ? null : e.GetAttribute("type");
        }

        private static string Text(XmlElement root, string name)
        {
            XmlElement e = root[name];
            // Returns the trimmed text, an empty string for an empty element, and null only when
            // the element is missing.
            return e == null ? null : e.InnerText.Trim();
        }

        private static string[] List(XmlElement root, string name)
        {
            List<string> items = new List<string>();
            XmlElement e = root[name];
            if (e != null)
            {
                foreach (XmlNode n in e.ChildNodes)
                {
                    // Keeps only child elements with non-blank text, whatever their names, so
                    // whitespace, comments and empty entries are dropped.
                    if (n is XmlElement && n.InnerText.Trim().Length > 0)
                    {
                        items.Add(n.InnerText.Trim());
                    }
                }
            }
            return items.ToArray();
        }

        private static DescsElement ReadDescs(XmlElement root, string name)
        {
            XmlElement e = root[name];
            if (e == null)
            {
                return null;
            }
            List<TextElement> descs = new List<TextElement>();
            // GetElementsByTagName also matches nested Desc elements. A missing or unknown
            // language id makes Enum.Parse throw.
            foreach (XmlElement d in e.GetElementsByTagName("Desc"))
            {
                descs.Add(new TextElement { Id = (Language)Enum.Parse(typeof(Language), d.GetAttribute("id"), true), Desc = d.InnerText.Trim() });
            }
            return new DescsElement { Descs = descs.ToArray() };
        }

        private static FileElement[] ReadFiles(XmlElement root, string kind)
        {
            List<FileElement> files = new List<FileElement>();
            // Each file kind looks up the Files element again. Without one, all four arrays come
            // back empty.
            XmlElement e = root["Files"];
            if (e != null)
            {
                foreach (XmlElement f in e.GetElementsByTagName(kind))
                {
                    // A missing size attribute gives an empty string, which long.Parse rejects
                    // with FormatException.
                    files.Add(new FileElement { Name = f.GetAttribute("name"), Size = long.Parse(f.GetAttribute("size"), CultureInfo.InvariantCulture) });
                }
            }
            return files.ToArray();
        }
    }
}
