/*
 * Tests that read and change the device's data points, clock, system variables, logs and settings
 * through the Connection's action factories, running each action with link.Ok or link.Run. After
 * an action, the test checks the device's own state, such as its points, clock, baud rate or
 * restart count, so both ends must agree. The last tests cover failed endings: refused requests
 * give Error_Activation, an unanswered request gives Error_Timeout, and a lost layer-4 packet is
 * resent.
 */
using System;
using System.Linq;
using System.Text;
using Evrivik;
using Evrivik.Protocols;
using Xunit;
using Action = Evrivik.Protocols.Action;

namespace EvrivikProtocols.Tests
{
	/// <summary>Reads of the device's data and logs, and the settings and commands that change it.</summary>
	public class DataTests
	{
		[Fact]
		public void GetDataReadsADataPoint()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				Action action = link.Ok(link.Connection.CreateGetDataAction(false, 104));
				PacketL7Data item = Assert.Single(action.ReceivedData);
				Assert.Equal(104u, item.IOA);
				// 10000000000 needs more than 32 bits, so the value is read through
				// LongCounterValue.
				Assert.Equal(10000000000UL, item.LongCounterValue);
			}
		}

		[Theory]
		[InlineData(3, 3)]
		[InlineData(4, 7)]
		public void TheIOASizeOfTheSettingsIsUsedOnTheWireUpToFourBytes(int deviceSize, int settingsSize)
		{
			using (Link link = new Link())
			{
				link.Device.IOASize = deviceSize;
				link.Settings.Layer7IOASize = settingsSize;
				Assert.True(link.Connect());
				// The connection ends up with the device's IOA size, not the settings' size: the
				// row 4, 7 gives IOASize 4, and the row 3, 3 gives 3.
				Assert.Equal(deviceSize, link.Connection.IOASize);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
			}
		}

		[Fact]
		public void ActualDataReadsEveryDataPoint()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				Action action = link.Ok(link.Connection.CreateGetActualDataAction(false));
				// Both IOA lists are sorted, so the order in which points arrive does not matter.
				Assert.Equal(link.Device.Points.Keys.OrderBy(k => k), action.ReceivedData.Select(d => d.IOA).OrderBy(k => k));
				Assert.Equal(-5, action.ReceivedData.Single(d => d.IOA == 105).IntegerValue);
			}
		}

		[Fact]
		public void ArchiveReadsTheEntriesOfThePeriod()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Device.Archive.Add(Tuple.Create(103u, link.Device.Now.AddMinutes(-90), (object)1500u));
				DateTime now = link.Device.Now;
				Action action = link.Ok(link.Connection.CreateGetArchiveDataAction(false, 0, 103, now.AddMinutes(-150), now));
				// The 150-minute window is expected to hold two entries of 1000 already in the
				// device's archive, plus the 1500 added 90 minutes back.
				Assert.Equal(new uint[] { 1000, 1000, 1500 }, action.ReceivedData.Select(d => d.CounterValue).OrderBy(v => v));
				Assert.All(action.ReceivedData, d => Assert.Equal(103u, d.IOA));
			}
		}

		[Fact]
		public void DateTimeReadsTheDeviceClock()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Device.ClockOffset = TimeSpan.FromDays(-400);
				Action action = link.Ok(link.Connection.GetDateTime());
				// The device clock runs 400 days off the computer's, so a reading within -5 to +1
				// seconds of link.Device.Now shows that the value comes from the device.
				DateTime read = Utils.EvrivikTimeToDateTime(action.ReceivedData[0].CounterValue);
				Assert.InRange((read - link.Device.Now).TotalSeconds, -5, 1);
			}
		}

		[Fact]
		public void SystemVariablesAndLogsAreReadAsLongBinaries()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Device.BaudRate = 7;
				Action variables = link.Ok(link.Connection.CreateReadSystemVariablesAction());
				Assert.Equal("SYSVAR.TXT", variables.RemoteFileName);
				Assert.Contains("BaudRate=7\n", Encoding.ASCII.GetString(variables.Data));

				Action security = link.Ok(link.Connection.CreateReadSecurityLogAction());
				Assert.EndsWith(" login user 1\n", Encoding.ASCII.GetString(security.Data));

				link.Device.Log(link.Device.SystemLog, new string('x', 400));
				DateTime now = link.Device.Now;
				Action system = link.Ok(link.Connection.CreateReadSystemLogAction(0, now.AddMinutes(-5), now.AddMinutes(5)));
				string text = Encoding.ASCII.GetString(system.Data);
				Assert.Contains(" power on\n", text);
				Assert.Contains(new string('x', 400), text);
			}
		}

		[Theory]
		[InlineData(100u, (byte)1)]
		[InlineData(101u, (byte)2)]
		[InlineData(102u, 42.5f)]
		[InlineData(103u, 7u)]
		[InlineData(104u, 1099511627776UL)]
		[InlineData(105u, -77)]
		[InlineData(106u, new byte[] { 1, 2, 3, 4 })]
		public void SetDataOfEachValueTypeChangesTheDevice(uint ioa, object value)
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				Connection c = link.Connection;
				Action action;
				// Each value is unboxed to the exact type its InlineData row gave it, so a row
				// must carry the type its point expects; an int boxed where a byte is unboxed
				// throws InvalidCastException. The long-counter row uses 2^40, above the 32-bit
				// range, and IOA 106 falls to the default case, a short binary.
				switch (link.Device.Points[ioa].Type)
				{
					case PacketL7ValueType.Digital: action = c.SetDigitalData(false, ioa, (byte)value); break;
					case PacketL7ValueType.DoubleDigital: action = c.SetDoubleDigitalData(false, ioa, (byte)value); break;
					case PacketL7ValueType.Analog: action = c.SetAnalogData(false, ioa, (float)value); break;
					case PacketL7ValueType.Counter: action = c.SetCounterData(false, ioa, (uint)value); break;
					case PacketL7ValueType.LongCounter: action = c.SetLongCounterData(false, ioa, (ulong)value); break;
					case PacketL7ValueType.Integer: action = c.SetIntegerData(false, ioa, (int)value); break;
					default: action = c.SetShortBinaryData(false, ioa, (byte[])value); break;
				}
				link.Ok(action);
				Assert.Equal(value, link.Device.Points[ioa].Value);
			}
		}

		[Fact]
		public void SetDateTimeSetsTheDeviceClock()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				DateTime time = new DateTime(2030, 5, 6, 7, 8, 9);
				link.Ok(link.Connection.CreateSetDateTimeAction(time));
				// The device clock should be at the set time or up to 5 seconds past it, allowing
				// for the time taken by the exchange.
				Assert.InRange((link.Device.Now - time).TotalSeconds, 0, 5);
			}
		}

		[Fact]
		public void RestartRestartsTheDeviceAndTheLinkServesOnAfterIt()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateRestartDeviceAction());
				Assert.Equal(1, link.Device.RestartCount);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
			}
		}

		[Fact]
		public void SetBaudrateStoresItAndRestartsTheDevice()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateSetBaudrateAction(3));
				Assert.Equal(3u, link.Device.BaudRate);
				Assert.Equal(1, link.Device.RestartCount);
				// After the restart, the stored 3 is read back with GetData at IOA 18 and the flag
				// set to true.
				Assert.Equal(3u, link.Ok(link.Connection.CreateGetDataAction(true, 18)).ReceivedData[0].CounterValue);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void SetModemStateSwitchesTheTransmitter(bool on)
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				// Starting the modem in the opposite state makes the switch visible, and the wait
				// lets the device apply it after the action completes.
				link.Device.ModemOn = !on;
				link.Ok(link.Connection.CreateSetModemStateAction(on));
				Assert.True(Link.WaitFor(() => link.Device.ModemOn == on));
			}
		}

		[Fact]
		public void CloseConnectionCompletesAndTheDisconnectEndsTheDevicesSession()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Ok(link.Connection.CreateCloseConnectionAction());
				link.Connection.Disconnect();
				Assert.True(Link.WaitFor(() => !link.Device.Sessions[0].IsOpen));
			}
		}

		[Fact]
		public void ANegativeConfirmationFailsTheActionWithAnActivationError()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				// Three refused requests: a set and a read of IOA 999, and an analog set on IOA
				// 100, which the final check shows still holds 0.
				foreach (Action action in new[] { link.Connection.SetDigitalData(false, 999, 1), link.Connection.SetAnalogData(false, 100, 1f), link.Connection.CreateGetDataAction(false, 999) })
				{
					link.Run(action);
					Assert.Equal(ActionState.CompletedError, action.State);
					Assert.Equal(Action.Error_Activation, action.ErrorCode);
					// The message names the COT of the action's first packet with bit 0x40 set;
					// for example, a COT of 6 would appear as COT 70.
					Assert.Contains("COT " + (action[0].Packet.COT | 0x40), action.ErrorMessage);
				}
				Assert.Equal((byte)0, link.Device.Points[100].Value);
			}
		}

		[Fact]
		public void ALostPacketIsSentAgainAfterTheRetryTimeout()
		{
			using (Link link = new Link())
			{
				link.Settings.Layer4RetryTimeout = 300;
				System.Collections.Generic.List<PacketL4> sent = new System.Collections.Generic.List<PacketL4>();
				link.Connection.PacketL4Sent += (s, p) => { lock (sent) sent.Add(p); };
				Assert.True(link.Connect());
				// Lose = 1 makes the device drop one packet. With the 300 ms retry timeout, the
				// data packet with Id 0 goes out twice, as the original and one resend, and the
				// read still returns 1000.
				link.Device.Lose = 1;
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
				lock (sent)
					Assert.Equal(2, sent.Count(p => p.Control == PacketL4.CTR_Data && p.Id == 0));
			}
		}

		[Fact]
		public void AnUnansweredRequestTimesOutAndTheLinkServesOn()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				DateTime now = DateTime.Now;
				Action action = link.Connection.CreateGetDataAction(99, false, now.AddDays(-1), now);
				// Only the first step gets the 500 timeout. The request for IOA 99 over the last
				// day ends in Error_Timeout, and a plain read made afterwards still works.
				action[0].Timeout = 500;
				link.Run(action);
				Assert.Equal(ActionState.CompletedError, action.State);
				Assert.Equal(Action.Error_Timeout, action.ErrorCode);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
			}
		}
	}
}
