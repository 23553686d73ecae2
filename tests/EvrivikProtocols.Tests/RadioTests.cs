/*
 * Each test builds a Wire, a connection fed bytes by hand, with RFi or Telit radio settings,
 * pushes frames in through Receive or calls its search, ping and settings methods, and checks what
 * comes out of its events. Those events are raised off the test thread, so every list they fill is
 * locked, and each assertion first polls with Link.WaitFor until the expected count appears. The
 * Rfi settings fix the numbers the assertions compare, often written in decimal: this node is 0x10
 * (16) and 0x11 (17), the set destination 0x200 and 0x201.
 */
using System.Collections.Generic;
using System.Linq;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// The rules of the RFi and Telit radio links that run without a port (layer 2 RFi
	/// frames: search, ping, radio settings, search responses, addressing).
	/// </summary>
	public class RadioTests
	{
		/// <summary>
		/// Builds a new settings object on each call, so a test that changes one, as the radio
		/// settings test does, leaves the others' addresses alone.
		/// </summary>
		private static RFiCommSettings Rfi()
		{
			return new RFiCommSettings
			{
				PhysicalAddress = 0x10, LogicalAddress = 0x11, DestinationPhysicalAddress = 0x200, DestinationLogicalAddress = 0x201,
				Channel = 7, PowerAmplifierOn = true, PowerLevel = 3, Speed = 1, PromiscuousMode = true,
			};
		}

		/// <summary>
		/// Returns the count-th frame sent, counting from 1, after waiting until at least that many
		/// have gone out; the test fails if the wait gives up first.
		/// </summary>
		private static PacketL2 WaitSent(List<PacketL2> sent, int count)
		{
			// The lock matches the one in the PacketL2Sent handlers, which add to the list from
			// another thread.
			Assert.True(Link.WaitFor(() => { lock (sent) return sent.Count >= count; }));
			lock (sent)
				return sent[count - 1];
		}

		[Fact]
		public void SearchPingAndRadioSettings_GoOutAsTheirLayer2Frames()
		{
			using (Wire wire = new Wire(Rfi()))
			{
				List<PacketL2> sent = new List<PacketL2>();
				wire.PacketL2Sent += (s, p) => { lock (sent) sent.Add(p); };
				Assert.Equal(ConnectionType.RFi, wire.Type);
				Assert.True(wire.IsRFi);

				wire.StartRFiSearch();
				PacketL2 search = WaitSent(sent, 1);
				// Comparing one joined string shows every field at once on failure: protocol 3,
				// destination 0xFFFF (65535), source this node's 0x10 (16), and no layer 3 header.
				Assert.Equal("3 65535 16 False", search.Layer2Protocol + " " + search.DestinationPhysicalAddress + " " + search.SourcePhysicalAddress + " " + search.IsLayer3Header);
				wire.StartPing(0x300);
				PacketL2 ping = WaitSent(sent, 2);
				// The ping uses protocol 3, the same as the search, but goes to the given 0x300
				// (768) instead of 0xFFFF.
				Assert.Equal("3 768 16", ping.Layer2Protocol + " " + ping.DestinationPhysicalAddress + " " + ping.SourcePhysicalAddress);

				// New radio settings: channel and speed from the given ones (the channel cut to a
				// byte), the rest this node's own; the peer's addresses become the destination.
				RFiCommSettings other = Rfi();
				other.PhysicalAddress = 0x400;
				other.LogicalAddress = 0x401;
				// 300 does not fit a byte: 300 - 256 = 44, the value expected in the fifth data
				// byte.
				other.Channel = 300;
				other.Speed = 2;
				wire.SetRFiSettings(other);
				PacketL2 settings = WaitSent(sent, 3);
				Assert.Equal(6, settings.Layer2Protocol);
				Assert.Equal(0u, settings.DestinationPhysicalAddress);
				// The addresses come first in the data, low byte first: 0x10 then 0 for the
				// physical one, 0x11 then 0 for the logical one.
				Assert.Equal(new byte[] { 0x10, 0, 0x11, 0, 44, 0x03, 3, 2 }, settings.Data);
				Assert.Equal(0x400u, wire.DestinationPhysicalAddress);
				Assert.Equal(0x401u, wire.DestinationLogicalAddress);
			}
		}

		/// <summary>
		/// 0x11 is this node's logical address, not its physical one, so a response sent to
		/// physical 0x11 counts as addressed elsewhere.
		/// </summary>
		[Theory]
		[InlineData(0x10u, true)]
		[InlineData(0x11u, false)] // for another node: intercepted
		public void ASearchResponse_ReachesRFiSearchResponse_OnlyWhenAddressedHere(uint destination, bool answered)
		{
			using (Wire wire = new Wire(Rfi()))
			{
				List<Layer2SearchResponseEventArgs> responses = new List<Layer2SearchResponseEventArgs>();
				List<PacketL2> intercepted = new List<PacketL2>();
				wire.RFiSearchResponse += (s, e) => { lock (responses) responses.Add(e); };
				wire.PacketL2Intercepted += (s, p) => { lock (intercepted) intercepted.Add(p); };
				PacketL2 response = new PacketL2();
				response.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
				response.Layer2Protocol = PacketL2.Protocol2_SEARCH_Response;
				response.DestinationPhysicalAddress = destination;
				response.SourcePhysicalAddress = 0x321;
				response.Data = new byte[] { 1, 2, 3, 4, 5 };
				wire.Receive(response.ToBytes());

				Assert.True(Link.WaitFor(() => { lock (responses) lock (intercepted) return responses.Count + intercepted.Count > 0; }));
				// A wrongly delivered second event would show up in the counts below if it arrived
				// during this pause.
				System.Threading.Thread.Sleep(100);
				Assert.Equal(answered ? 1 : 0, responses.Count);
				Assert.Equal(answered ? 0 : 1, intercepted.Count);
				if (answered)
				{
					Assert.Equal(0x321u, responses[0].SourcePhysicalAddress);
					Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, responses[0].Data);
					// A Wire built with plain RFi settings gives responses without the Telit
					// format.
					Assert.False(responses[0].UseTelitFormat);
				}
			}
		}

		[Fact]
		public void DataToThePeer_GoesInAnRFiFrame_WithBothAddressPairs()
		{
			using (Wire wire = new Wire(Rfi()))
			{
				List<PacketL2> sent = new List<PacketL2>();
				wire.PacketL2Sent += (s, p) => { lock (sent) sent.Add(p); };
				// Id 0 with COA 9, addressed to this node's own 0x10 and 0x11, so it is taken as
				// data and acknowledged.
				PacketL2 frame = Wire.Frame(0, 9);
				frame.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
				frame.Layer2Protocol = PacketL2.Protocol2_SSP;
				frame.Layer3HeaderType = PacketL2.CTR_L3_LongSSP;
				frame.DestinationPhysicalAddress = 0x10;
				frame.DestinationLogicalAddress = 0x11;
				frame.SourcePhysicalAddress = 0x500;
				frame.SourceLogicalAddress = 0x501;
				wire.Receive(frame.ToBytes());

				// The layer 4 acknowledgement answers the sender, whatever the settings' destination.
				PacketL2 ack = WaitSent(sent, 1);
				// The acknowledgement's destination 1280 and 1281 are the sender's 0x500 and
				// 0x501; 16 and 17 are this node's addresses.
				Assert.Equal("5 1280 16 1281 17", ack.Layer2Protocol + " " + ack.DestinationPhysicalAddress + " " + ack.SourcePhysicalAddress + " " + ack.DestinationLogicalAddress + " " + ack.SourceLogicalAddress);
				Assert.Equal(PacketL4.CTR_Ack, PacketL4.Parse(ack.Data).Control);
			}
		}

		[Fact]
		public void Telit_WithRssi_OnlyAFrameAddressedHereGoesUp_AndIsAnsweredToItsSender()
		{
			RFiTelitCommSettings settings = new RFiTelitCommSettings { PhysicalAddress = 0x10, LogicalAddress = 0x11, DestinationPhysicalAddress = 0x200, DestinationLogicalAddress = 0x201 };
			using (Wire wire = new Wire(settings))
			{
				List<uint> packets = new List<uint>();
				List<PacketL2> intercepted = new List<PacketL2>();
				List<TelitPacket> sent = new List<TelitPacket>();
				wire.PacketL7Received += (s, p) => { lock (packets) packets.Add(p.COA); };
				wire.PacketL2Intercepted += (s, p) => { lock (intercepted) intercepted.Add(p); };
				wire.TelitPacketSent += (s, p) => { lock (sent) sent.Add(p); };
				// A frame no header type of which is known (control 0x80), then one for node 0x99,
				// then one for this node from 0x300: each followed by its RSSI byte.
				byte[] unknown = { 0x03, 0x00, (byte)'=', PacketL2.Sync, 0x80, 0, 0x12, 0x34, 0xC4 };
				TelitPacket foreign = new TelitPacket { Address = 0x200, Packet = Wire.Frame(0, 6) };
				TelitPacket here = new TelitPacket { Address = 0x300, Packet = Wire.Frame(0, 7) };
				foreach (PacketL2 f in new[] { foreign.Packet, here.Packet })
				{
					f.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
					f.Layer3HeaderType = PacketL2.CTR_L3_LongSSP;
					f.DestinationLogicalAddress = 0x11;
				}
				// The logical address 0x11 matches this node, but the physical 0x99 does not,
				// which makes the frame foreign.
				foreign.Packet.DestinationPhysicalAddress = 0x99;
				here.Packet.DestinationPhysicalAddress = 0x10;
				here.Packet.SourcePhysicalAddress = 0x300;
				here.Packet.SourceLogicalAddress = 0x301;
				wire.Receive(unknown, foreign.ToBytes(), new byte[] { 0xC4 }, here.ToBytes(), new byte[] { 0xC4 });

				// The acknowledgement is sent after the frame is handled, so by the time it
				// appears both lists below are expected to be filled.
				Assert.True(Link.WaitFor(() => { lock (sent) return sent.Count > 0; }));
				// Only the frame for this node reaches layer 7; exactly one frame ends up in
				// intercepted.
				Assert.Equal(new uint[] { 7 }, packets);
				Assert.Single(intercepted);
				// The layer 4 acknowledgement goes back to the frame's sender, not the set destination.
				Assert.Equal("768 769", sent[0].Address + " " + sent[0].Packet.DestinationLogicalAddress);
			}
		}

		[Fact]
		public void Telit_SearchResponse_CarriesTheRssiInItsData_AndPreamblesFollowTheTimeout()
		{
			RFiTelitCommSettings settings = new RFiTelitCommSettings { PhysicalAddress = 0x10, LogicalAddress = 0x11, DestinationPhysicalAddress = 0x200, DestinationLogicalAddress = 0x201 };
			using (Wire wire = new Wire(settings))
			{
				List<Layer2SearchResponseEventArgs> responses = new List<Layer2SearchResponseEventArgs>();
				List<TelitPacket> sent = new List<TelitPacket>();
				wire.RFiSearchResponse += (s, e) => { lock (responses) responses.Add(e); };
				wire.TelitPacketSent += (s, p) => { lock (sent) sent.Add(p); };
				PacketL2 response = new PacketL2();
				response.Layer2HeaderType = PacketL2.CTR_L2_LongUNI;
				response.Layer2Protocol = PacketL2.Protocol2_SEARCH_Response;
				response.DestinationPhysicalAddress = 0x10;
				response.SourcePhysicalAddress = 0x321;
				response.Data = new byte[] { 1, 2, 3, 4, 0 };
				TelitPacket fromModem = new TelitPacket { Address = 0x321, Packet = response };
				// The module appends the RSSI (-80 dBm): it lands in byte 4 of the response's data.
				wire.Receive(fromModem.ToBytes(), new byte[] { 0xB0 });
				Assert.True(Link.WaitFor(() => { lock (responses) return responses.Count == 1; }));
				Assert.True(responses[0].UseTelitFormat);
				Assert.Equal(new byte[] { 1, 2, 3, 4, 0xB0 }, responses[0].Data);

				// A ping goes to the module at that address with a long preamble; another right after
				// to the same one needs only a short one, and one elsewhere a long one again.
				wire.StartPing(0x321);
				wire.StartPing(0x321);
				wire.StartPing(0x322);
				Assert.True(Link.WaitFor(() => { lock (sent) return sent.Count == 3; }));
				// 801 and 802 are 0x321 and 0x322 in decimal.
				Assert.Equal("801:Long,801:Short,802:Long", string.Join(",", sent.Select(p => p.Address + ":" + p.PreambleType)));
				// A Telit packet starts with the module's address, high byte first (0x03, 0x21 for
				// 0x321), followed by '#'.
				Assert.Equal(new byte[] { 0x03, 0x21, (byte)'#' }, sent[0].ToBytes().Take(3));
			}
		}
	}
}
