/*
 * Reads and rewrites the VR3Variables section of the classic configuration file. Create
 * deserializes the section into a list of SerializableModule objects. Update serializes a list,
 * splices it into ASLConnector.exe.config line by line in a temporary copy, and then replaces the
 * original with that copy. Both file paths are relative, so they resolve against the current
 * directory.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


using ASLFileHandler;

namespace ASLConnector
{
    //VR3Variables
    #region VR3 Variables Handler
    public class VR3VariablesHandler : IConfigurationSectionHandler
    {
        public const string SECTION_NAME = "VR3Variables";

        #region IConfigurationSectionHandler Members
        public object Create(object parent, object configContext, System.Xml.XmlNode section)
        {
            string outerXML = section.SelectSingleNode("//VR3Variables").OuterXml;

            List<ConfigHandler.SerializableModule> VR3Variables = null;

            if ((outerXML != string.Empty) || (outerXML != null))
            {
                // The root override lets the list be read from a VR3Variables element instead of
                // the serializer's default root name for a list.
                XmlRootAttribute root = new XmlRootAttribute();
                root.ElementName = SECTION_NAME;
                root.IsNullable = true;
                XmlSerializer serializer = new XmlSerializer(typeof(List<ConfigHandler.SerializableModule>), root);

                MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(outerXML));
                memStream.Position = 0;
                VR3Variables = (List<ConfigHandler.SerializableModule>)serializer.Deserialize(memStream);
            }

            return VR3Variables;
        }
        #endregion

        public static void Update(List<ConfigHandler.SerializableModule> Variables)
        {
            string NewConfig = XmlTools.ToXmlString(Variables);

            using StreamReader sr = new StreamReader("ASLConnector.exe.config");
            using StreamWriter sw = new StreamWriter("ASLConnector.exe.config.new");

            //write until string has reached start tag
            string current = sr.ReadLine();
            // Lines are compared with all whitespace removed, so indentation does not matter;
            // every line before the start tag is copied unchanged.
            while (Helper.RemoveWhitespace(current) != "<VR3Variables>")
            {
                sw.WriteLine(current);
                current = sr.ReadLine();
            }

            //generate the amount of whitespace used
            string whitespace = "";
            // The indentation equals the column of '<' on the start-tag line; for "
            // <VR3Variables>" that is four spaces.
            for (byte i = 0; i < current.IndexOf('<'); i++)
            {
                whitespace += " ";
            }

            //write new VR3Variables
            string[] separator = { "\r\n" };
            string[] xmlLines = NewConfig.Split(separator, StringSplitOptions.None);
            sw.WriteLine(whitespace + "<VR3Variables>");

            // Skips the first two lines and the last line of the serialized text, because the
            // opening and closing VR3Variables lines are written here instead. The text is split
            // only on carriage return plus line feed.
            for (int i = 2; i < xmlLines.Length - 1; i++)
            {
                sw.WriteLine(whitespace + xmlLines[i]);
            }
            sw.WriteLine(whitespace + "</VR3Variables>");


            //find end of VR3Variables
            while (Helper.RemoveWhitespace(current) != "</VR3Variables>")
            {
                current = sr.ReadLine();
            }

            //write rest of lines
            current = sr.ReadLine(); //skip the VR3 var end-line
            // current already holds the first line after the old end tag. The loop writes it and
            // keeps reading until the stream ends, and the last line read is written after the
            // loop. With lines A and B after the end tag, A is written inside the loop and B after
            // it.
            while (!sr.EndOfStream)
            {
                sw.WriteLine(current);
                current = sr.ReadLine();
            }
            sw.WriteLine(current); // write the last line sr skipped

            sw.Close();
            sr.Close();

            // Both writers were closed above, so the new file is fully flushed before it
            // overwrites the original.
            File.Copy("ASLConnector.exe.config.new", "ASLConnector.exe.config", true);
            File.Delete("ASLConnector.exe.config.new");
        }

    }
    #endregion
}
