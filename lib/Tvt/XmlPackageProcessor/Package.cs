using System;

namespace Tvt.XmlPackageProcessor
{
    /// <summary>
    /// A parsed package descriptor (format: stubs/repository/README.txt). Built by
    /// <see cref="DescriptorParser.Parse"/>.
    /// </summary>
    [Serializable]
    public class Package
    {
        /// <summary>Package id (unique within all repositories).</summary>
        public string Id { get; set; }

        /// <summary>Version the package installs.</summary>
        public string Version { get; set; }

        /// <summary>Version detected on this machine; string.Empty when none is installed.</summary>
        public string InstalledVersion { get; set; }

        /// <summary>True when the package is not to be shown in lists.</summary>
        public bool Hide { get; set; }

        /// <summary>Severity holder.</summary>
        public SeverityElement Severity { get; set; }

        /// <summary>Reboot holder; null when the descriptor names none.</summary>
        public RebootElement Reboot { get; set; }

        /// <summary>Category holder; null when the descriptor names none.</summary>
        public PackageTypeElement PackageType { get; set; }

        /// <summary>Localized titles.</summary>
        public DescsElement Title { get; set; }

        /// <summary>Localized summaries.</summary>
        public DescsElement Summary { get; set; }

        /// <summary>Offer screen first radio texts; may be null.</summary>
        public DescsElement OfferRadio1 { get; set; }

        /// <summary>Offer screen second radio texts; may be null.</summary>
        public DescsElement OfferRadio2 { get; set; }

        /// <summary>The files of the package (installer, readme, licence, externals) with sizes.</summary>
        public FilesElement Files { get; set; }

        /// <summary>
        /// Command line that installs the package silently; run by the install engine in the
        /// update's download folder (Update.LocalPath) after the files were copied there.
        /// </summary>
        public string InstallCommand { get; set; }

        /// <summary>Command line for a manual install; null when the package has none.</summary>
        public string ManualInstall { get; set; }

        /// <summary>Machine types (first four MTM characters) the package is for; empty = all.</summary>
        public string[] MachineTypes { get; set; }

        /// <summary>Ids of the packages to install before this one.</summary>
        public string[] CoreqIds { get; set; }

        /// <summary>Ids of the child packages (skipped with a skipped parent).</summary>
        public string[] ChildIds { get; set; }

        /// <summary>Detection rule: HKLM key (no hive) holding the installed version.</summary>
        public string DetectKey { get; set; }

        /// <summary>Detection rule: name of the registry value holding the installed version.</summary>
        public string DetectValue { get; set; }

        /// <summary>Date after which the package is expired; DateTime.MaxValue when none.</summary>
        public DateTime ExpirationDate { get; set; }
    }

    /// <summary>Holder of the severity.</summary>
    [Serializable]
    public class SeverityElement
    {
        /// <summary>The severity.</summary>
        public SeverityType Type { get; set; }
    }

    /// <summary>Holder of the reboot type.</summary>
    [Serializable]
    public class RebootElement
    {
        /// <summary>The reboot type.</summary>
        public RebootType Type { get; set; }
    }

    /// <summary>Holder of the package category.</summary>
    [Serializable]
    public class PackageTypeElement
    {
        /// <summary>The category.</summary>
        public Tvt.XmlPackageProcessor.PackageType Type { get; set; }
    }

    /// <summary>Holder of localized texts.</summary>
    [Serializable]
    public class DescsElement
    {
        /// <summary>The texts, one per language.</summary>
        public TextElement[] Descs { get; set; }
    }

    /// <summary>A text in one language.</summary>
    [Serializable]
    public class TextElement
    {
        /// <summary>Language of the text.</summary>
        public Language Id { get; set; }

        /// <summary>The text.</summary>
        public string Desc { get; set; }

        /// <summary>The text (same as Desc; titles are read through Value).</summary>
        public string Value
        {
            get { return Desc; }
        }
    }

    /// <summary>The files of a package.</summary>
    [Serializable]
    public class FilesElement
    {
        /// <summary>Installer files (the first is the one the install command runs).</summary>
        public FileElement[] Installers { get; set; }

        /// <summary>Readme files.</summary>
        public FileElement[] Readmes { get; set; }

        /// <summary>Licence files.</summary>
        public FileElement[] Licenses { get; set; }

        /// <summary>External files (e.g. the offer image).</summary>
        public FileElement[] Externals { get; set; }
    }

    /// <summary>One file of a package, named relative to the descriptor's folder.</summary>
    [Serializable]
    public class FileElement
    {
        /// <summary>File name.</summary>
        public string Name { get; set; }

        /// <summary>Size in bytes.</summary>
        public long Size { get; set; }
    }
}
