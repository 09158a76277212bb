/*
 * These tests start the service once through ServiceFixture and then play both of its peers over
 * TCP. Each test connects on port 52123 as the recording server would, reads the hardware line and
 * keeps the reader open. It then pushes detection XML into port 16385 and checks the "channel xml"
 * lines that come back against the ONVIF schema namespace. Send returns only after the service
 * closes the detection connection, so each detection is handled before the next is sent. That is
 * why a missing or extra line can be pinned to one detection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BoundingBoxMetadataProvider.Tests
{
    /// <summary>
    /// xUnit builds one fixture per test class, so Program's OnStart runs once, with null
    /// arguments, for all the tests below.
    /// </summary>
    public class ServiceFixture
    {
        private class Service : Program
        {
            public void Start()
            {
                OnStart(null);
            }
        }

        public ServiceFixture()
        {
            new Service().Start();
        }
    }

    public class ProgramTests : IClassFixture<ServiceFixture>
    {
        private static readonly XNamespace Onvif = "http://www.onvif.org/ver10/schema";

        /// <summary>
        /// The second box is labelled Face, which the assertions expect to come back as "No Mask".
        /// </summary>
        private static string Detection(int channel)
        {
            return "<Detection><Channel>" + channel + "</Channel><CameraId>cam1</CameraId>"
                + "<DateTime>2026-12-13T10:00:00Z</DateTime>"
                + "<BoundingBox><Id>7</Id><Label>Mask</Label><Left>0.25</Left><Right>0.75</Right><Top>0.25</Top><Bottom>0.5</Bottom></BoundingBox>"
                + "<BoundingBox><Id>8</Id><Label>Face</Label><Left>0</Left><Right>0.5</Right><Top>0.5</Top><Bottom>1</Bottom></BoundingBox>"
                + "</Detection>";
        }

        // Sends one detection, in two parts when split is given, and waits until the service has handled it
        // and closed the connection.
        private static void Send(string xml, int split = 0)
        {
            using (var client = new TcpClient("127.0.0.1", 16385))
            {
                // If the service never closes the connection, the final read throws after five
                // seconds instead of hanging the test.
                client.ReceiveTimeout = 5000;
                NetworkStream stream = client.GetStream();
                byte[] bytes = Encoding.UTF8.GetBytes(xml);
                // With split at 0 this writes nothing, and the next write sends the whole
                // document.
                stream.Write(bytes, 0, split);
                Thread.Sleep(split > 0 ? 200 : 0);
                stream.Write(bytes, split, bytes.Length - split);
                // Read returns 0 only when the service closes its end, so this blocks until that
                // detection has been handled.
                Assert.Equal(0, stream.Read(new byte[16], 0, 16));
            }
        }

        // Connects as the recording server would and returns the reader and the hardware line.
        private static StreamReader Connect(TcpClient client, out string hardware)
        {
            // Reading the hardware line matters: the stub writes that line and registers the
            // writer under the same lock its Write takes, so any later detection is sure to reach
            // this client.
            client.ReceiveTimeout = 5000;
            var writer = new StreamWriter(client.GetStream()) { NewLine = "\n", AutoFlush = true };
            writer.WriteLine("password");
            var reader = new StreamReader(client.GetStream());
            hardware = reader.ReadLine();
            return reader;
        }

        [Fact]
        public void StartsAndForwardsADetectionAsOnvifMetadata()
        {
            using (var client = new TcpClient("127.0.0.1", 52123))
            {
                StreamReader reader = Connect(client, out string hardware);
                // The line is model, firmware, MAC without separators, and the count of metadata
                // devices, so 64 channels are expected.
                Assert.Equal("MetadataProvider v10 70B3D5B94022 64", hardware);

                Send(Detection(3));

                string line = reader.ReadLine();
                Assert.StartsWith("3 ", line);
                // Substring(2) drops "3 " and works only for a one-digit channel.
                XElement frame = XElement.Parse(line.Substring(2)).Descendants(Onvif + "Frame").Single();
                // Comparing as DateTimeOffset accepts any written form of the same instant.
                Assert.Equal(DateTimeOffset.Parse("2026-12-13T10:00:00Z"), DateTimeOffset.Parse((string)frame.Attribute("UtcTime")));
                var objects = frame.Elements(Onvif + "Object").ToList();
                Assert.Equal(new[] { "7", "8" }, objects.Select(o => (string)o.Attribute("ObjectId")));

                XElement box = objects[0].Descendants(Onvif + "BoundingBox").Single();
                // Coordinates map as x to 2x−1 and y to 1−2y: left 0.25 gives −0.5, right 0.75
                // gives 0.5, top 0.25 gives 0.5 and bottom 0.5 gives 0.
                Assert.Equal(new[] { -0.5f, 0.5f, 0.5f, 0f },
                    new[] { "left", "right", "top", "bottom" }.Select(a => (float)box.Attribute(a)));
                Assert.Equal("#FF00BB00", (string)box.Element(Onvif + "LineColor"));
                Assert.Equal("Mask", (string)objects[0].Descendants(Onvif + "Type").Single());

                box = objects[1].Descendants(Onvif + "BoundingBox").Single();
                Assert.Equal(new[] { -1f, 0f, 0f, -1f },
                    new[] { "left", "right", "top", "bottom" }.Select(a => (float)box.Attribute(a)));
                Assert.Equal("#FFBB0000", (string)box.Element(Onvif + "LineColor"));
                Assert.Equal("No Mask", (string)objects[1].Descendants(Onvif + "Type").Single());
            }
        }

        [Fact]
        public void ChannelsOutsideOneTo64ForwardNothing()
        {
            using (var client = new TcpClient("127.0.0.1", 52123))
            {
                StreamReader reader = Connect(client, out _);

                // Channels 0 and 65 must give nothing. Because each Send waits, a line for either
                // would arrive before the one for 64.
                Send(Detection(0));
                Send(Detection(65));
                Send(Detection(64));

                Assert.StartsWith("64 ", reader.ReadLine());
            }
        }

        [Fact]
        public void ADetectionSentInPartsIsForwardedWhole()
        {
            using (var client = new TcpClient("127.0.0.1", 52123))
            {
                StreamReader reader = Connect(client, out _);

                // The first 100 bytes end three characters into the first BoundingBox tag, and the
                // pause makes the two parts likely to arrive separately.
                Send(Detection(5), 100);

                Assert.StartsWith("5 ", reader.ReadLine());
            }
        }

        [Fact]
        public void ATimeWithAnOffsetIsQueuedAsUtcOnAHostNotAtUtc()
        {
            string zone = Environment.GetEnvironmentVariable("TZ");
            // On Unix, .NET reads the local zone from TZ, and clearing the cache makes
            // TimeZoneInfo.Local pick up the change.
            Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
            TimeZoneInfo.ClearCachedData();
            try
            {
                using (var client = new TcpClient("127.0.0.1", 52123))
                {
                    StreamReader reader = Connect(client, out _);

                    Send(Detection(6).Replace("2026-12-13T10:00:00Z", "2026-12-13T11:00:00+01:00"));

                    XElement frame = XElement.Parse(reader.ReadLine().Substring(2)).Descendants(Onvif + "Frame").Single();
                    // 11:00+01:00 is 10:00 UTC. If the time were turned into Tokyo local time
                    // (19:00) and then passed to Frame, SpecifyKind would label it 19:00Z.
                    Assert.Equal("2026-12-13T10:00:00Z", (string)frame.Attribute("UtcTime"));
                }
            }
            finally
            {
                // Restoring TZ and clearing the cache again keeps later tests on the host's own
                // zone.
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
