using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace MTDiagnosticTool
{
    public class XMLDevice
    {
        public String Type { get; set; }
        public String SN { get; set; }
        
        /// <summary>
        /// Keyed by integer id; the same id is also held in the value's Id property.
        /// </summary>
        public Dictionary<int, XMLSensorBar> sensorBars = new Dictionary<int, XMLSensorBar>();
    }

    public class XMLSensorBar
    {
        public int Id { get; set; }

        public Dictionary<int, XMLCamera> cameras = new Dictionary<int, XMLCamera>();
    }

    public class XMLCamera
    {
        public int Id { get; set; }

        public Dictionary<int, XMLLed> leds = new Dictionary<int, XMLLed>();
    }

    public class XMLLed
    {
        public int Id { get; set; }

        public Boolean Visibility { get; set; }

        public int Value { get; set; }

        /// <summary>
        /// Null means the limit is not set.
        /// </summary>
        public int? Max { get; set; }

        public int? Min { get; set; }

    }
}
