// Stand-in for the VideoOS.Platform SDK, which no registry serves here. In place of the recording
// server's own protocol, MediaProviderService serves plain lines on its TCP port: a client sends the
// password and a newline, reads one line "model firmware MAC devices", then one line
// "channel <MetadataStream XML>" for each metadata frame queued on a channel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using VideoOS.Platform.Metadata;

namespace VideoOS.Platform.Data
{
    public class MetadataDeviceDefintion
    {
        private MetadataDeviceDefintion()
        {
        }

        public static MetadataDeviceDefintion CreateBoundingBoxDevice()
        {
            return new MetadataDeviceDefintion();
        }
    }

    public class HardwareDefinition
    {
        public HardwareDefinition(PhysicalAddress physicalAddress, string model)
        {
            PhysicalAddress = physicalAddress;
            Model = model;
        }

        public PhysicalAddress PhysicalAddress { get; }

        public string Model { get; }

        public string Firmware { get; set; }

        public List<MetadataDeviceDefintion> MetadataDevices { get; } = new List<MetadataDeviceDefintion>();
    }

    public class MediaProviderService
    {
        private readonly List<StreamWriter> _clients = new List<StreamWriter>();
        private readonly MetadataSerializer _metadataSerializer = new MetadataSerializer();
        private TcpListener _listener;
        private string _password;
        private string _hardwareLine;

        public void Init(int port, string password, HardwareDefinition hardwareDefinition)
        {
            _password = password;
            _hardwareLine = string.Join(" ", hardwareDefinition.Model, hardwareDefinition.Firmware,
                hardwareDefinition.PhysicalAddress, hardwareDefinition.MetadataDevices.Count);
            _listener = new TcpListener(IPAddress.Any, port);
            _listener.Start();
            new Thread(AcceptClients) { IsBackground = true }.Start();
        }

        public MetadataProviderChannel CreateMetadataProvider(int channel, int stream)
        {
            return new MetadataProviderChannel(this, channel);
        }

        private void AcceptClients()
        {
            while (true)
            {
                TcpClient client = _listener.AcceptTcpClient();
                new Thread(() => Admit(client)) { IsBackground = true }.Start();
            }
        }

        private void Admit(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                if (new StreamReader(stream).ReadLine() != _password)
                {
                    client.Close();
                    return;
                }
                var writer = new StreamWriter(stream) { NewLine = "\n", AutoFlush = true };
                lock (_clients)
                {
                    writer.WriteLine(_hardwareLine);
                    _clients.Add(writer);
                }
            }
            catch (IOException)
            {
                client.Close();
            }
        }

        /// <summary>
        /// Writes "channel xml" to every client; returns false when no client took it.
        /// </summary>
        internal bool Write(int channel, MetadataStream metadata)
        {
            string line = channel + " " + _metadataSerializer.WriteMetadataXml(metadata);
            bool written = false;
            lock (_clients)
            {
                foreach (StreamWriter client in _clients.ToArray())
                {
                    try
                    {
                        client.WriteLine(line);
                        written = true;
                    }
                    catch (IOException)
                    {
                        _clients.Remove(client);
                        client.BaseStream.Close();
                    }
                }
            }
            return written;
        }
    }

    public class MetadataProviderChannel
    {
        private readonly MediaProviderService _service;
        private readonly int _channel;

        internal MetadataProviderChannel(MediaProviderService service, int channel)
        {
            _service = service;
            _channel = channel;
        }

        public bool QueueMetadata(MetadataStream metadata, DateTime utcTime, object context)
        {
            return _service.Write(_channel, metadata);
        }
    }
}
