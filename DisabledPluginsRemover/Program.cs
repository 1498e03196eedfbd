/*
 * Deletes every child of the DisabledPlugins element whose text contains "ASL" from a per-user
 * plugin configuration XML, then writes the file back in place. Nothing happens if the file is
 * missing, and any exception is swallowed.
 */
using System;
using System.Linq;
using System.Xml;

namespace DisabledPluginsRemover
{
    class Program
    {
        static void Main(string[] args)
        {
            String UserProfile = System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            String ConfigurationPath = "/Zalrevel Simulation/Other files/Profiles/LLEAPPluginConfiguration.xml";
            String ConfigurationFullPath = UserProfile + ConfigurationPath;

            if (System.IO.File.Exists(ConfigurationFullPath))
            {
                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    xmlDoc.Load(ConfigurationFullPath);

                    //remove disabled plugins which come from ASL
                    var root = xmlDoc.DocumentElement;
                    var disabledPluginsNode = root.SelectSingleNode("DisabledPlugins") as XmlElement;
                    if (disabledPluginsNode != null)
                    {
                        var disabledPlugins = disabledPluginsNode.ChildNodes;
                        // The loop runs backwards because ChildNodes is live: with children A and
                        // B both matching, a forward loop would remove A, shift B to index 0, then
                        // skip it.
                        for (var i = disabledPlugins.Count - 1; i >= 0; i--)
                        {
                            // This is a case-sensitive substring test on all of the node's text.
                            if (disabledPlugins[i].InnerText.Contains("ASL"))
                                disabledPlugins[i].ParentNode.RemoveChild(disabledPlugins[i]);
                        }

                        // The file is saved whenever the node exists, even if nothing was removed.
                        xmlDoc.Save(ConfigurationFullPath);
                    }
                }
                catch (Exception)
                {
                    // Ignored
                }
            }
        }
    }
}
