/*
 * A Windows service that receives XML detection messages over TCP and forwards them as bounding
 * box metadata to a platform metadata provider. OnStart registers MAX_CHANNELS bounding box
 * devices and initializes the provider service once, then fills _metadataProviderChannels and
 * starts a long-running listener task. The listener hands each accepted socket to HandleConnection
 * on its own task. That method parses one message, converts its coordinates and calls
 * TransmitMetadata, which queues one frame on the channel chosen by the message. Connection tasks
 * only read the channel list, which OnStart fills before listening begins.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using VideoOS.Platform.Data;
using VideoOS.Platform.Metadata;
using VideoOS.Platform.SDK;

namespace BoundingBoxMetadataProvider
{

    public class Program : ServiceBase
    {
        private MediaProviderService _metadataProviderService;
        private CancellationTokenSource _cts;
        private Task _listenerTask;
        private List<MetadataProviderChannel> _metadataProviderChannels = new List<MetadataProviderChannel>();
        private readonly MetadataSerializer _metadataSerializer = new MetadataSerializer();
        /// <summary>
        /// Sets both how many devices and channels are created and the upper bound accepted for the
        /// Channel element.
        /// </summary>
        private static int MAX_CHANNELS = 64;

        /// <summary>
        /// The label is carried through to TransmitMetadata only as this color, which turns it back
        /// into text.
        /// </summary>
        private static DisplayColor RED = DisplayColor.ParseArgbString("#FFBB0000");
        private static DisplayColor GREEN = DisplayColor.ParseArgbString("#FF00BB00");

        /// <summary>
        /// The SDK environment is initialized before the service starts, because OnStart relies on
        /// it.
        /// </summary>
        public Program()
        {
            //Initialize the platform
            VideoOS.Platform.SDK.Environment.Initialize();
        }

        public static void Main(string[] args)
        {
            // Run blocks until the service stops, and the service control manager calls OnStart
            // and OnStop.
            ServiceBase.Run(new Program());
        }


        protected override void OnStart(string[] args)
        {
            
            // The device definitions and Init run only while no provider service exists, so the
            // service is set up once per process.
            if (_metadataProviderService == null)
            {

                //Create hardware device definition with one bounding box metadata device per channel
                List<MetadataDeviceDefintion> metadataDefinitions = new List<MetadataDeviceDefintion>();

                for (int i = 0; i < MAX_CHANNELS; i++)
                {
                    metadataDefinitions.Add(MetadataDeviceDefintion.CreateBoundingBoxDevice());

                }


                HardwareDefinition hardwareDefinition = new HardwareDefinition(PhysicalAddress.Parse("70-B3-D5-B9-40-22"), "MetadataProvider")
                {
                    Firmware = "v10"
                };
                hardwareDefinition.MetadataDevices.AddRange(metadataDefinitions);

                _metadataProviderService = new MediaProviderService();

                int port = 52123;


                // The port is where the provider service is served; the password comes from the
                // Password app setting.
                _metadataProviderService.Init(port, ConfigurationManager.AppSettings["Password"], hardwareDefinition);
            }

            // List index i holds the channel created with i + 1, so HandleConnection maps Channel
            // n to index n - 1.
            for (int i = 0; i < MAX_CHANNELS; i++)
            {
                //Create channel
                MetadataProviderChannel metadataProviderChannel = _metadataProviderService.CreateMetadataProvider(i + 1, 1);
                _metadataProviderChannels.Add(metadataProviderChannel);
            }

            StartMetadata();
        }

        void StartMetadata()
        {

            _cts = new CancellationTokenSource();
            // LongRunning gives the blocking accept loop its own thread instead of a pool thread.
            _listenerTask = Task.Factory.StartNew(AcceptConnections, _cts.Token, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Accept connections in a loop and handle each one on its own task
        /// </summary>
        private void AcceptConnections(object obj)
        {


            var ipAddress = IPAddress.Any;

            // Listens on every IPv4 interface, which is separate from the provider service port.
            var ep = new IPEndPoint(ipAddress, 16385);

            var socket = new Socket(ipAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(ep);
            socket.Listen(10);



            // The loop has no exit, so the listener runs for the life of the process.
            while (true)
            {
                var handler = socket.Accept();

                // Each connection is started without being awaited, so a slow client does not
                // delay later accepts.
                Task.Factory.StartNew(HandleConnection, handler, TaskCreationOptions.None);

                

            }

        }

        private void HandleConnection(object socket)
        {
            var clientSocket = (Socket)socket;
            try
            {
                // A message must fit in 64 KB. A longer one fails to parse once the buffer is full
                // and is logged and dropped.
                byte[] buffer = new byte[64*1024];
                var receivedCount = clientSocket.Receive(buffer);
                var label = "";
                // Reads of two bytes or fewer are ignored without a reply.
                if (receivedCount > 2)
                {
                    var xmlDoc = new XmlDocument { XmlResolver = null };
                    while (true)
                    {
                        var xml = Encoding.UTF8.GetString(buffer, 0, receivedCount);
                        try
                        {
                            xmlDoc.LoadXml(xml);
                            break;
                        }
                        catch (XmlException) when (receivedCount < buffer.Length)
                        {
                            // The message may come in several parts: read on until it parses or the client closes
                            var more = clientSocket.Receive(buffer, receivedCount, buffer.Length - receivedCount, SocketFlags.None);
                            if (more == 0)
                            {
                                // The client closed before the XML was complete, so the partial
                                // message goes to the outer catch and is logged.
                                throw;
                            }
                            receivedCount += more;
                        }
                    }
                    var utcTime = DateTime.UtcNow;

                    List<KeyValuePair<int, Rectangle>> boundingBoxes = new List<KeyValuePair<int, Rectangle>>();
                    string cameraId = "";
                    // Channel defaults to 1 when the message has no Channel element.
                    int channel = 1;
                    foreach (XmlNode node in xmlDoc.DocumentElement.ChildNodes)
                    {
                        if (node.Name == "Channel")
                        { 
                            channel = int.Parse(node.InnerText);
                            // A Channel outside 1..MAX_CHANNELS drops the whole message without
                            // logging, for example 0 or 65.
                            if (channel <= 0 || channel > MAX_CHANNELS)
                            {
                                clientSocket.Close();
                                return;
                            }
                        }
                        
                        if (node.Name == "CameraId")
                        {
                            cameraId = node.InnerText;
                        }
                        if (node.Name == "DateTime")
                        {
                            // The format is read with the machine's current culture, and a zone
                            // offset in the text is adjusted to UTC. Without a DateTime element,
                            // the receive time is used.
                            utcTime = DateTime.Parse(node.InnerText, CultureInfo.CurrentCulture, DateTimeStyles.AdjustToUniversal);
                        }
                        if (node.Name == "BoundingBox")
                        {
                            // en-US number format makes a dot the decimal separator whatever the
                            // machine's culture is.
                            var culture = new CultureInfo("en-US", false);
                            float left = float.Parse(node.SelectSingleNode("Left").InnerText, culture.NumberFormat);
                            float right = float.Parse(node.SelectSingleNode("Right").InnerText, culture.NumberFormat);
                            float top = float.Parse(node.SelectSingleNode("Top").InnerText, culture.NumberFormat);
                            float bottom = float.Parse(node.SelectSingleNode("Bottom").InnerText, culture.NumberFormat);
                            // Maps 0..1 image fractions to -1..1 and flips y so that up is
                            // positive. For example, left 0.25 becomes -0.5 and top 0.25 becomes
                            // 0.5.
                            left = (left *2) -1;
                            right = (right * 2) - 1;
                            top = 1- (top*2);
                            bottom = 1 -(bottom * 2);
                                // If a box lacks Id, Label or a side, the read fails and the whole
                                // message is logged and dropped.
                                int id = int.Parse(node.SelectSingleNode("Id").InnerText);
                                label = node.SelectSingleNode("Label").InnerText;
                                // Only the exact label "Mask" gives green. Any other label gives
                                // red and is later reported as "No Mask".
                                var boundingBox = new Rectangle
                                {
                                    Left = left,
                                    Right = right, Top = top, Bottom = bottom,
                                    LineColor = label == "Mask" ? GREEN : RED
                                };
                                boundingBoxes.Add(new KeyValuePair<int, Rectangle>(id, boundingBox));
                        
                     

                        }

                    }
                    // Converts the 1-based channel to a list index. Boxes are sent only after
                    // every child node has been read.
                    TransmitMetadata(boundingBoxes, utcTime,cameraId, channel - 1);
                }
            }
            catch (Exception e)
            {
                // Parse errors, unknown elements and queue exceptions all end here, and the socket
                // is still closed in finally.
                Trace.WriteLine($"{DateTime.UtcNow}: Failed to read a detection: {e.Message}");
            }
            finally
            {
                clientSocket.Close();
            }
        }

        /// <summary>
        /// Builds one frame holding every box, with cameraId passed in but not used, and queues the
        /// frame on the given channel index.
        /// </summary>
        private void TransmitMetadata(List<KeyValuePair<int,Rectangle>> boundingBoxes, DateTime utcTime,string cameraId, int channel)
        {
           
            // Object center
            var centerOfGravity = new Vector
            {
                X = 0,
                Y = 0
            };
            List<OnvifObject> objects = new List<OnvifObject>();
            for (int i = 0; i < boundingBoxes.Count; i++)
            {
                var objectId = boundingBoxes[i].Key;
                var boundingBox = boundingBoxes[i].Value;
                // Create the bounding box metadata
                var classCandidates = new OnvifClass();
                // The class is derived from the line color: red gives "No Mask" and any other
                // color gives "Mask".
                classCandidates.ClassCandidates.Add(new ClassCandidate
                {
                    Type = boundingBox.LineColor == RED ? "No Mask" : "Mask"
                });
                var onvifObject = new OnvifObject();
                onvifObject.ObjectId = objectId;
                // Every object shares the one centerOfGravity instance at 0,0.
                onvifObject.Appearance = new Appearance
                {
                    Shape = new Shape
                    {
                        BoundingBox = boundingBox,
                        CenterOfGravity = centerOfGravity
                    },
                    Description = new DisplayText
                    {
                        // Set any choice of text accompanying the bounding box here:
                        Value = boundingBox.LineColor == RED ? "No Mask" : "Mask",
                        Color = boundingBox.LineColor
                    },
                    Class = classCandidates
                };
                objects.Add(onvifObject);
            }

            // The frame is stamped with the message time, which is also passed as the queue time.
            var metadata = new MetadataStream
            {
               VideoAnalyticsItems = { new VideoAnalytics
               {
                   Frames = { new Frame(utcTime) }
               } }
           };
            metadata.VideoAnalyticsItems[0].Frames[0].Objects.AddRange(objects);

            //Send the bounding box metadata to the metadata provider channel
            if (!_metadataProviderChannels[channel].QueueMetadata(
                    metadata,
                    utcTime, // Time must be utc
                    null))
            {
                // A false result from QueueMetadata is only traced, and the metadata is not
                // retried.
                Trace.WriteLine($"{DateTime.UtcNow}: Failed to write to channel");
            }
        }
    }
}
