using System;
using System.IO.Ports;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
    public class CommSettingsTests
    {
        [Fact]
        public void Clone_KeepsTheValues_UnderANewModificationStamp()
        {
            RFiTelitCommSettings settings = new RFiTelitCommSettings();
            settings.Name = "modem";
            settings.PortName = "/dev/ttyUSB1";
            settings.BaudRate = 19200;
            settings.Parity = Parity.Even;
            settings.PhysicalAddress = 0x0101;
            settings.RFBaudrate = 38400;
            settings.AESKey = "00112233445566778899AABBCCDDEEFF";
            settings.Layer4MaxSentPackets = 4;
            settings.Actions.Add("Open valve");
            Guid stamp = settings.ModificationStamp;

            RFiTelitCommSettings clone = (RFiTelitCommSettings)settings.Clone();

            Assert.Equal(settings.Guid, clone.Guid);
            Assert.NotEqual(stamp, clone.ModificationStamp);
            Assert.Equal(stamp, settings.ModificationStamp);
            Assert.Equal(new object[] { "modem", "/dev/ttyUSB1", 19200, Parity.Even, 0x0101u, 38400, "00112233445566778899AABBCCDDEEFF", 4u },
                new object[] { clone.Name, clone.PortName, clone.BaudRate, clone.Parity, clone.PhysicalAddress, clone.RFBaudrate, clone.AESKey, clone.Layer4MaxSentPackets });
            Assert.Equal(new[] { "Open valve" }, clone.Actions);
            // The copy is separate: editing it leaves the original as it was.
            clone.Actions.Add("Close valve");
            clone.BaudRate = 9600;
            Assert.Single(settings.Actions);
            Assert.Equal(19200, settings.BaudRate);
        }

        [Fact]
        public void ModificationStamp_ChangesOnEveryEdit_AndOnlyThen()
        {
            TcpCommSettings settings = new TcpCommSettings();
            settings.Port = 5000;
            Guid stamp = settings.ModificationStamp;
            settings.Port = 5000;
            Assert.Equal(stamp, settings.ModificationStamp);
            settings.Port = 5001;
            Assert.NotEqual(stamp, settings.ModificationStamp);
            stamp = settings.ModificationStamp;
            settings.Password = "x";
            Assert.NotEqual(stamp, settings.ModificationStamp);
        }

        [Theory]
        [InlineData(false, ConnectionType.RS232)]
        [InlineData(true, ConnectionType.Terminal)]
        public void Connect_OverASerialPort_TellsPortFromTerminal(bool useAsTerminal, ConnectionType expected)
        {
            SerialCommSettings settings = new SerialCommSettings();
            settings.PortName = "/dev/ttyNoSuchPort";
            settings.UseAsTerminal = useAsTerminal;
            using (Connection connection = new Connection())
            {
                connection.Error += (s, e) => { };
                connection.Connect(settings);
                Assert.Equal(expected, connection.Type);
                Assert.Equal("/dev/ttyNoSuchPort", connection.Text);
            }
        }
    }
}
