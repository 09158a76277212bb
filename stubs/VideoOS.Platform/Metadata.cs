// Stand-in for the VideoOS.Platform SDK, which no registry serves here: the ONVIF metadata classes
// and a serializer that writes them as ONVIF metadata XML.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace VideoOS.Platform.Metadata
{
    public class DisplayColor
    {
        private uint _argb;

        /// <summary>
        /// The colour as "#AARRGGBB".
        /// </summary>
        [XmlText]
        public string Argb
        {
            get { return "#" + _argb.ToString("X8"); }
            set { _argb = uint.Parse(value.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }
        }

        public static DisplayColor ParseArgbString(string argb)
        {
            return new DisplayColor { Argb = argb };
        }
    }

    public class Rectangle
    {
        [XmlAttribute("left")]
        public float Left { get; set; }

        [XmlAttribute("top")]
        public float Top { get; set; }

        [XmlAttribute("right")]
        public float Right { get; set; }

        [XmlAttribute("bottom")]
        public float Bottom { get; set; }

        public DisplayColor LineColor { get; set; }
    }

    public class Vector
    {
        [XmlAttribute("x")]
        public float X { get; set; }

        [XmlAttribute("y")]
        public float Y { get; set; }
    }

    public class Shape
    {
        public Rectangle BoundingBox { get; set; }

        public Vector CenterOfGravity { get; set; }
    }

    public class DisplayText
    {
        public string Value { get; set; }

        public DisplayColor Color { get; set; }
    }

    public class ClassCandidate
    {
        public string Type { get; set; }
    }

    public class OnvifClass
    {
        [XmlElement("ClassCandidate")]
        public List<ClassCandidate> ClassCandidates { get; } = new List<ClassCandidate>();
    }

    public class Appearance
    {
        public Shape Shape { get; set; }

        public DisplayText Description { get; set; }

        public OnvifClass Class { get; set; }
    }

    public class OnvifObject
    {
        [XmlAttribute]
        public int ObjectId { get; set; }

        public Appearance Appearance { get; set; }
    }

    public class Frame
    {
        private Frame()
        {
        }

        /// <summary>
        /// The time is taken as UTC, whatever its Kind, and written as such.
        /// </summary>
        public Frame(DateTime utcTime)
        {
            UtcTime = DateTime.SpecifyKind(utcTime, DateTimeKind.Utc);
        }

        [XmlAttribute]
        public DateTime UtcTime { get; set; }

        [XmlElement("Object")]
        public List<OnvifObject> Objects { get; } = new List<OnvifObject>();
    }

    public class VideoAnalytics
    {
        [XmlElement("Frame")]
        public List<Frame> Frames { get; } = new List<Frame>();
    }

    [XmlRoot(Namespace = "http://www.onvif.org/ver10/schema")]
    public class MetadataStream
    {
        [XmlElement("VideoAnalytics")]
        public List<VideoAnalytics> VideoAnalyticsItems { get; } = new List<VideoAnalytics>();
    }

    public class MetadataSerializer
    {
        private static readonly XmlSerializer _serializer = new XmlSerializer(typeof(MetadataStream));

        /// <summary>
        /// Writes the metadata as ONVIF metadata XML on one line.
        /// </summary>
        public string WriteMetadataXml(MetadataStream metadata)
        {
            var text = new StringWriter(CultureInfo.InvariantCulture);
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                _serializer.Serialize(writer, metadata);
            }
            return text.ToString();
        }
    }
}
