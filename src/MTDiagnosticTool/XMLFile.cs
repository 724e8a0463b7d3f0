/*
 * Describes the XML shape of a device report in the urn:mtdiagnostic_app namespace. A Devices root
 * holds Device elements, and each device holds sensor bars, cameras and LEDs identified by integer
 * Id. The CSV converter fills the nested types and writes them out itself.
 */
using System;
using NLog;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Root wrapper for a list of devices; the converter writes a single Device as its root
    /// instead.
    /// </summary>
    [Serializable()]
    [XmlRoot("Devices", Namespace = "urn:mtdiagnostic_app")]
    public class XMLDevices
    {
        [XmlElement("Device", Type = typeof(XMLDevice))]
        public List<XMLDevice> xmldevices;
    }

    [Serializable()]
    [XmlRoot("Device", Namespace = "urn:mtdiagnostic_app")]
    public class XMLDevice
    {
        [XmlAttribute("Type")]
        public string Type { get; set; }
        
        [XmlAttribute("SN")]
        public string SN { get; set; }

        /// <summary>
        /// XmlSerializer cannot serialize Dictionary members, so these types are written by hand
        /// with XmlTextWriter rather than serialized. Keyed by integer id; the same id is also held
        /// in the value's Id property.
        /// </summary>
        [XmlElement("SensorBar", Type=typeof(XMLSensorBar))]
        public Dictionary<int, XMLSensorBar> sensorBars = new Dictionary<int, XMLSensorBar>();
    }

    [Serializable()]
    [XmlRoot("SensorBar", Namespace = "urn:mtdiagnostic_app")]
    public class XMLSensorBar
	{
        [XmlAttribute("Id")]
        public int Id { get; set; }

        /// <summary>
        /// Keyed by camera id; the converter looks up the id here before adding, so rows for the
        /// same camera merge into one entry.
        /// </summary>
        [XmlElement("Camera", Type = typeof(XMLCamera))]
        public Dictionary<int, XMLCamera> cameras = new Dictionary<int, XMLCamera>();
	}

    [Serializable()]
    [XmlRoot("Camera", Namespace = "urn:mtdiagnostic_app")]
    public class XMLCamera
	{
        [XmlAttribute("Id")]
        public int Id { get; set; }

        [XmlElement("Led", Type = typeof(XMLLed))]
        public Dictionary<int, XMLLed> leds = new Dictionary<int, XMLLed>();
	}

    [Serializable()]
    [XmlRoot("Led", Namespace = "urn:mtdiagnostic_app")]
    public class XMLLed
	{
        [XmlAttribute("Id")]
        public int Id { get; set; }

        [XmlAttribute("Visible")]
        public bool Visibility { get; set; }

        [XmlAttribute("Value")]
        public int Value { get; set; }

        /// <summary>
        /// Nullable so that a row without min and max leaves them unset, and the converter then
        /// omits those attributes.
        /// </summary>
        [XmlAttribute("Min")]
        public Nullable<int> Min { get; set; }

        [XmlAttribute("Max")]
        public Nullable<int> Max { get; set; }
	}
}
