using System;
using System.IO;
using System.Xml.Serialization;
using Evritra.Voice.Common;

namespace Evritra.Voice.Utilities.Addin
{
    /// <summary>
    /// A request to start an add-in program.
    /// </summary>
    public class AddinLaunchParam
    {
        public string AddinExe { get; set; }
        public string Argument { get; set; }
        public bool CreateNewIfNotRunning { get; set; }
        public bool IsElevated { get; set; }
    }

    public class AddinApplication
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool IsElevated { get; set; }
    }

    public class AddinEventSubscription
    {
        [XmlAttribute]
        public string Key { get; set; }
    }

    /// <summary>
    /// An add-in's AddinManifest.xml: its name, the version in use, its applications and the
    /// events it subscribes to.
    /// </summary>
    [XmlRoot("AddinManifest")]
    public class AddinManifest
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(AddinManifest));

        public string Name { get; set; }
        public string Version { get; set; }

        [XmlArrayItem("Application")]
        public AddinApplication[] Applications { get; set; }

        [XmlArrayItem("EventSubscription")]
        public AddinEventSubscription[] EventSubscriptions { get; set; }

        /// <summary>
        /// Null when the file is missing or unreadable.
        /// </summary>
        public static AddinManifest LoadFromAddinManifest(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                using (var stream = File.OpenRead(path))
                {
                    return (AddinManifest)_serializer.Deserialize(stream);
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("AddinManifest", "LoadFromAddinManifest", "path={0}, Exception={1}", path, ex.Message);
                return null;
            }
        }
    }

    public static class AddinConfigUtil
    {
        /// <summary>
        /// &lt;data folder&gt;/Addins: one folder per add-in, holding its manifest and one folder per
        /// version.
        /// </summary>
        public static string AddinsFolder
        {
            get { return Path.Combine(NativeWrapper.DataFolder, "Addins"); }
        }
    }

    public static class DirectoryUtil
    {
        public static bool TryDeleteDirectory(string path)
        {
            try
            {
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn("DirectoryUtil", "TryDeleteDirectory", "path={0}, Exception={1}", path, ex.Message);
                return false;
            }
        }
    }
}
