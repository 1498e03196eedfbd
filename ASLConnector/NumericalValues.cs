/*
 * Turns XML sections of the .NET configuration file into NumericValues objects, which hold
 * parallel lists of value names and units. Each Create call takes the outer XML of the matching
 * element, puts it into a UTF-8 memory stream and hands it to XmlSerializer. The breath-by-breath
 * handler differs only in the root element name it tells the serializer to expect.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ASLConnector
{
    //NumericValues
    #region Numeric Value Handler
    public class NumericValuesHandler : IConfigurationSectionHandler
    {
        public const string SECTION_NAME = "NumericValues";

        #region IConfigurationSectionHandler Members
        public object Create(object parent, object configContext, System.Xml.XmlNode section)
        {
            // The XPath "//" searches the whole configuration document, not only the given section
            // node. If no such element exists, SelectSingleNode returns null and reading OuterXml
            // throws.
            string outerXML = section.SelectSingleNode("//NumericValues").OuterXml;
            NumericValues NumericValueConfig = null;

            if ((outerXML != string.Empty) || (outerXML != null))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(NumericValues));
                MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(outerXML));
                memStream.Position = 0;
                NumericValueConfig = (NumericValues)serializer.Deserialize(memStream);
            }

            return NumericValueConfig;
        }
        #endregion
    }
    public class BreathByBreathValuesHandler : IConfigurationSectionHandler
    {
        public const string SECTION_NAME = "BreathByBreathValues";

        #region IConfigurationSectionHandler Members
        public object Create(object parent, object configContext, System.Xml.XmlNode section)
        {
            string outerXML = section.SelectSingleNode("//BreathByBreathValues").OuterXml;
            NumericValues NumericValueConfig = null;

            if ((outerXML != string.Empty) || (outerXML != null))
            {
                // Maps the BreathByBreathValues element onto the NumericValues type, whose default
                // root element name would be NumericValues.
                XmlRootAttribute root = new XmlRootAttribute();
                root.ElementName = SECTION_NAME;
                root.IsNullable = true;
                XmlSerializer serializer = new XmlSerializer(typeof(NumericValues), root);

                MemoryStream memStream = new MemoryStream(Encoding.UTF8.GetBytes(outerXML));
                memStream.Position = 0;
                NumericValueConfig = (NumericValues)serializer.Deserialize(memStream);
            }

            return NumericValueConfig;
        }
        #endregion
    }
    public class NumericValues
    {
        /// <summary>
        /// Each list is stored as child item elements, for example a name element holding one item
        /// entry per value.
        /// </summary>
        [XmlArrayItem("item")]
        public List<String> name;
        [XmlArrayItem("item")]
        public List<String> unit;
    }
    #endregion
}
