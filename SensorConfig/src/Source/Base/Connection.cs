/*
 * Runs a request/reply dialogue with one sensor device over a serial port built from AppConfig.
 * Every outgoing frame ends in a CRC16 of all bytes but the last two, stored low byte first, and
 * every reply is read one byte at a time until a shorter inter-character timeout marks the end of
 * the frame. Connect, StartScan, NewAddress, WriteConfig and ReadConfig each start a worker thread
 * (Run, RunScan or RunSend), while RunRead runs on whichever thread calls it; RunSend and RunRead
 * serialize on RunSendObject. WriteConfig and ReadConfig queue frames in ZoznamPrikazov and set
 * CommandState, which RunSend advances one reply at a time, sending the next queued frame after
 * each answer. Results reach the form only through the delegates given to the constructor, and
 * clearing the public pokracovat flag ends whichever receive loop is running.
 */
#region

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

using SensorConfig.Source.Base;
#endregion

namespace SensorConfig.Source.Base
{
	/// <summary>
	/// The connection.
	/// </summary>
	internal class Connection
	{
		#region Constructors and Destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="Connection"/> class.
		/// </summary>
		/// <param name="config">
		/// The config.
		/// </param>
		/// <param name="AddTextFunction">
		/// The add text function.
		/// </param>
		/// <param name="ActivateReadData">
		/// The activate read data.
		/// </param>
		/// <param name="DisconectFunc">
		/// The disconect func.
		/// </param>
		/// <param name="Change">
		/// The change.
		/// </param>
		/// <param name="endScan">
		/// The end scan.
		/// </param>
		/// <param name="ChangeAddressText">
		/// The change address text.
		/// </param>
		/// <param name="ConfigBlock">
		/// The config block.
		/// </param>
		/// <param name="ConfigReadForm">
		/// The config read form.
		/// </param>
		/// <param name="configMessageBox">
		/// The config message box.
		/// </param>
		/// <param name="ChangeErrorCount">
		/// The change error count.
		/// </param>
		/// <param name="addTimeoutRow">
		/// The add Timeout Row.
		/// </param>
		/// <param name="addRow">
		/// The add Row.
		/// </param>
		public Connection(
			AppConfig config,
			SensorConfigForm.SetLogDelegate AddTextFunction,
			SensorConfigForm.ActivateReadDataDelegte ActivateReadData,
			SensorConfigForm.VoidParametersDelegare DisconectFunc,
			SensorConfigForm.ChangeSpeedDelegate Change,
			SensorConfigForm.VoidParametersDelegare endScan,
			SensorConfigForm.ChangeAddessTextDelegate ChangeAddressText,
			SensorConfigForm.ActivateReadDataDelegte ConfigBlock,
			SensorConfigForm.ConfigFormDelegate ConfigReadForm,
			SensorConfigForm.ConfigMessageBoxDelegate configMessageBox,
			SensorConfigForm.VoidParametersDelegare ChangeErrorCount,
			SensorConfigForm.VoidParametersDelegare addTimeoutRow,
			SensorConfigForm.SetRowDelegate addRow)
		{
			// Only stores the settings object and the callbacks; nothing is opened or invoked
			// here. Every delegate is later invoked without a null check, mostly from worker
			// threads this class starts, so each argument must be non-null and its target must
			// cope with being called off the thread that created the form.
			this.appConfig = config;
			this.AddTextF = AddTextFunction;
			this.ActivateReadData = ActivateReadData;
			this.DisconnectFunction = DisconectFunc;
			this.ChangeSpeed = Change;
			this.EndScan = endScan;
			this.ChangeAddressText = ChangeAddressText;
			this.ConfigBlock = ConfigBlock;
			this.ConfigReadForm = ConfigReadForm;
			this.ConfigMessageBox = configMessageBox;
			this.ChangeErrorCount = ChangeErrorCount;
			this.AddTimeoutRow = addTimeoutRow;
			this.AddRow = addRow;
		}

		#endregion

		#region Public Properties

		/// <summary>
		/// Gets LastErrorMessage.
		/// </summary>
		public string LastErrorMessage { get; private set; }

		#endregion

		#region Fields

		/// <summary>
		/// The crc 16 l.
		/// </summary>
		private readonly uint[] crc16l =
			{
				0x00000, 0x0C0C1, 0x0C181, 0x00140, 0x0C301,
				0x003C0, 0x00280, 0x0C241, 0x0C601, 0x006C0,
				0x00780, 0x0C741, 0x00500, 0x0C5C1, 0x0C481,
				0x00440
			};

		/// <summary>
		/// The crc 16 h.
		/// </summary>
		private readonly uint[] crc16h =
			{
				0x00000, 0x0CC01, 0x0D801, 0x01400, 0x0F001,
				0x03C00, 0x02800, 0x0E401, 0x0A001, 0x06C00,
				0x07800, 0x0B401, 0x05000, 0x09C01, 0x08801,
				0x04400
			};

		/// <summary>
		/// The burst array.
		/// </summary>
		private byte[] burstArray;

		/// <summary>
		/// The command state.
		/// </summary>
		private int CommandState;

		/// <summary>
		/// The komunikacne vlakno.
		/// </summary>
		private Thread komunikacneVlakno;

		/// <summary>
		/// The pokracovat.
		/// </summary>
		public bool pokracovat = true;

		/// <summary>
		/// The prebiehajuce citanie.
		/// </summary>
		private bool PrebiehajuceCitanie;

		/// <summary>
		/// The prebiehajuci zapis.
		/// </summary>
		private bool PrebiehajuciZapis;

		/// <summary>
		/// The run send object.
		/// </summary>
		private object RunSendObject = new object();

		/// <summary>
		/// The serial port.
		/// </summary>
		private SerialPort serialPort;

		/// <summary>
		/// The zoznam prikazov.
		/// </summary>
		private List<byte[]> ZoznamPrikazov = new List<byte[]>();

		#endregion

		#region Methods

		/// <summary>
		/// The connect.
		/// </summary>
		/// <returns>
		/// The System.Boolean.
		/// </returns>
		public bool Connect()
		{
			// Builds and opens the port, then starts Run on a new thread. The return value tells
			// only whether the port opened and the thread started; whether the device actually
			// answered is reported later through the log and DisconnectFunction delegates. On any
			// failure the exception text is kept in LastErrorMessage and false is returned.
			try
			{
				// The settings are stored as indexes and mapped here: baud is 300 * 2^Speed (Speed
				// 5 gives 300 * 32 = 9600), data bits are DataBits + 6 (index 2 gives 8), stop
				// bits are the enum value StopBits + 1 (index 0 gives StopBits.One), and Parity is
				// cast straight to the enum (0 is Parity.None).
				this.serialPort = new SerialPort(
					this.appConfig.CommPort,
					(int)(300 * Math.Pow(2, this.appConfig.Speed)),
					(Parity)this.appConfig.Parity,
					this.appConfig.DataBits + 6,
					(StopBits)(this.appConfig.StopBits + 1));

				// The ReadTimeout setter throws for negative values other than
				// SerialPort.InfiniteTimeout, so a bad CommTimeOut falls back to 5000 ms instead
				// of failing the whole connect.
				try
				{
					this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
				}
				catch
				{
					this.serialPort.ReadTimeout = 5000;
				}

				// Open throws when the port name does not exist or the port is already in use; the
				// outer catch turns that into a false result.
				this.serialPort.Open();
				// komunikacneVlakno is overwritten by each method that starts a worker, so it only
				// ever refers to the most recently started thread.
				this.komunikacneVlakno = new Thread(this.Run);
				this.komunikacneVlakno.Start();
			}
			catch (Exception e)
			{
				this.LastErrorMessage = e.Message;

				// The port object may already exist when Open itself failed, so it is closed
				// before reporting failure.
				if (this.serialPort != null)
				{
					this.serialPort.Close();
				}

				return false;
			}

			return true;
		}

		/// <summary>
		/// The send burst.
		/// </summary>
		private void SendBurst()
		{
			// Requires SetBurstArray to have run first, since burstArray is written as is. The
			// read timeout is reset here because a previous receive loop may have left it at the
			// shorter inter-character value.
			this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;

			// RTSType 1 raises RTS while transmitting, 2 lowers it while transmitting (inverted
			// line), and 0 leaves RTS alone; the same raise, write, wait, restore pattern is
			// repeated before every write in this class.
			if (this.appConfig.RTSType == 1)
			{
				this.serialPort.RtsEnable = true;
			}

			if (this.appConfig.RTSType == 2)
			{
				this.serialPort.RtsEnable = false;
			}

			this.serialPort.Write(this.burstArray, 0, this.burstArray.Length);

			// RTS stays in its transmit state for RTSTimeout milliseconds after Write returns, or
			// for RTSTimeout_9600 when RTSTimeout is -1, before being switched back below.
			if (this.appConfig.RTSType > 0)
			{
				if (this.appConfig.RTSTimeout != -1)
				{
					Thread.Sleep(this.appConfig.RTSTimeout);
				}
				else
				{
					Thread.Sleep(this.appConfig.RTSTimeout_9600);
				}
			}

			if (this.appConfig.RTSType == 1)
			{
				this.serialPort.RtsEnable = false;
			}

			if (this.appConfig.RTSType == 2)
			{
				this.serialPort.RtsEnable = true;
			}

			// Outgoing bytes are logged with an "S: " prefix as space-separated hex pairs, for
			// example "S: 01 03 00 0A".
			this.AddTextF.Invoke("S: " + BitConverter.ToString(this.burstArray).Replace("-", " "));

			// BurstDelay is a string read as seconds; if it converts to 0.25 the thread sleeps 250
			// ms after the burst before the real request is written.
			Thread.Sleep((int)(Framework.DoubleStringToDoubleTrans(this.appConfig.BurstDelay) * 1000));
		}

		/// <summary>
		/// The send hw sw packet.
		/// </summary>
		/// <param name="SendBurstVal">
		/// The send burst val.
		/// </param>
		private void SendHwSwPacket(bool SendBurstVal)
		{
			// With SendBurstVal true the burst bytes and the BurstDelay pause go out before the
			// request; RunScan uses both forms while Run always asks for the burst.
			if (SendBurstVal)
			{
				this.SendBurst();
			}

			// hwswPacket lives in AppConfig and is modified in place: byte 0 gets the current
			// device address and the last two bytes are overwritten with a fresh CRC on every
			// send.
			this.appConfig.hwswPacket[0] = (byte)this.appConfig.AdresaZariadenia;
			// The CRC is seeded with 0xFFFF and covers every byte except the two slots that
			// receive it.
			uint crc = this.CRC16(this.appConfig.hwswPacket, (uint)(this.appConfig.hwswPacket.Length - 2), 0xFFFF);

			// Low byte first: a CRC of 0x1234 is stored as 0x34 followed by 0x12.
			this.appConfig.hwswPacket[this.appConfig.hwswPacket.Length - 2] = (byte)(crc % 256);
			this.appConfig.hwswPacket[this.appConfig.hwswPacket.Length - 1] = (byte)(crc / 256);

			if (this.appConfig.RTSType == 1)
			{
				this.serialPort.RtsEnable = true;
			}

			if (this.appConfig.RTSType == 2)
			{
				this.serialPort.RtsEnable = false;
			}

			// A failed write is swallowed, so the caller's receive loop simply sees no reply and
			// treats it as a timeout.
			try
			{
				this.serialPort.Write(this.appConfig.hwswPacket, 0, this.appConfig.hwswPacket.Length);
			}
			catch (Exception)
			{
			}

			if (this.appConfig.RTSType > 0)
			{
				if (this.appConfig.RTSTimeout != -1)
				{
					Thread.Sleep(this.appConfig.RTSTimeout);
				}
				else
				{
					Thread.Sleep(this.appConfig.RTSTimeout_9600);
				}
			}

			if (this.appConfig.RTSType == 1)
			{
				this.serialPort.RtsEnable = false;
			}

			if (this.appConfig.RTSType == 2)
			{
				this.serialPort.RtsEnable = true;
			}

			this.AddTextF.Invoke("S: " + BitConverter.ToString(this.appConfig.hwswPacket).Replace("-", " "));
		}

		/// <summary>
		/// The add text function.
		/// </summary>
		private SensorConfigForm.SetLogDelegate AddTextF;

		/// <summary>
		/// The activate read data.
		/// </summary>
		private SensorConfigForm.ActivateReadDataDelegte ActivateReadData;

		/// <summary>
		/// The run.
		/// </summary>
		private void Run()
		{
			// Replies go into a fresh 100-byte buffer; a reply longer than that makes Read throw
			// for the out-of-range offset, which the bare catch below turns into the end of the
			// loop.
			byte[] Data = new byte[100];
			int DataPos = 0;
			this.AddTextF.Invoke("I: " + "Starting Connecting...");
			// The handshake always starts with the burst so a device that needs waking sees it
			// before the request.
			this.SendHwSwPacket(true);

			this.pokracovat = true;
			bool Timeout = false;
			// The first byte may take up to CommTimeOut; once a byte arrives the timeout is
			// shortened so that silence after the last byte ends the frame quickly.
			this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
			// KoniecSpojenia starts true and is cleared only by a valid reply, so no reply, a
			// rejected reply or a port exception all end in DisconnectFunction being called.
			bool KoniecSpojenia = true;

			while (this.pokracovat)
			{
				try
				{
					this.serialPort.Read(Data, DataPos, 1);
					DataPos++;
					// From the second byte on, a gap longer than TimeoutPrePrijemDalsiehoZnaku is
					// taken as the end of the reply.
					this.serialPort.ReadTimeout = this.appConfig.TimeoutPrePrijemDalsiehoZnaku;
				}
				catch (TimeoutException)
				{
					Timeout = true;
				}
				catch
				{
					// Any other exception, such as a read on a port closed by Close, stops the
					// loop without processing the bytes collected so far.
					this.pokracovat = false;
				}

				// A timeout is the frame delimiter: with bytes buffered it ends a reply, with none
				// it means the device never answered.
				if (Timeout)
				{
					Timeout = false;
					if (DataPos != 0)
					{
						// SpracovanieDatHwSw also stores the reply's address and feature flags in
						// appConfig; ActivateReadData(true) is called whether or not the reply was
						// accepted.
						bool spojenieOK = this.SpracovanieDatHwSw(Data, DataPos);
						this.ActivateReadData.Invoke(true);

						// Spracovanie Dat
						if (spojenieOK)
						{
							this.AddTextF.Invoke("I: " + "Connected...");
							KoniecSpojenia = false;
						}
						else
						{
							this.AddTextF.Invoke("I: " + "Connection Error...");
						}
					}
					else
					{
						this.AddTextF.Invoke("I: " + "Connection TimeOut...");
					}

					// Only one exchange is made: the loop stops after the first frame or the first
					// empty timeout.
					this.pokracovat = false;
					DataPos = 0;
				}
			}

			if (KoniecSpojenia)
			{
				// Runs on the worker thread after the loop, so the form is told to disconnect only
				// once the dialogue is finished.
				this.DisconnectFunction.Invoke();
			}
		}

		/// <summary>
		/// The disconnect function.
		/// </summary>
		private SensorConfigForm.VoidParametersDelegare DisconnectFunction;

		/// <summary>
		/// The change speed.
		/// </summary>
		private SensorConfigForm.ChangeSpeedDelegate ChangeSpeed;

		/// <summary>
		/// The end scan.
		/// </summary>
		private SensorConfigForm.VoidParametersDelegare EndScan;

		/// <summary>
		/// The change address text.
		/// </summary>
		private SensorConfigForm.ChangeAddessTextDelegate ChangeAddressText;

		/// <summary>
		/// The config block.
		/// </summary>
		private SensorConfigForm.ActivateReadDataDelegte ConfigBlock;

		/// <summary>
		/// The config read form.
		/// </summary>
		private SensorConfigForm.ConfigFormDelegate ConfigReadForm;

		/// <summary>
		/// The config message box.
		/// </summary>
		private SensorConfigForm.ConfigMessageBoxDelegate ConfigMessageBox;

		/// <summary>
		/// The change error count.
		/// </summary>
		private SensorConfigForm.VoidParametersDelegare ChangeErrorCount;

		/// <summary>
		/// The Add Timeout Row.
		/// </summary>
		private SensorConfigForm.VoidParametersDelegare AddTimeoutRow;

		/// <summary>
		/// The add row.
		/// </summary>
		private SensorConfigForm.SetRowDelegate AddRow;

		/// <summary>
		/// The app config.
		/// </summary>
		private AppConfig appConfig;

		/// <summary>
		/// The set burst array.
		/// </summary>
		/// <param name="burstChar">
		/// The burst char.
		/// </param>
		/// <param name="burstRep">
		/// The burst rep.
		/// </param>
		public void SetBurstArray(string burstChar, int burstRep)
		{
			// Turns a two-character uppercase hex string into one byte and fills burstArray with
			// burstRep copies of it. Example: "A5" gives 10 after the first digit, then 10 * 16 +
			// 5 = 165 (0xA5). Any string that is not exactly two characters of 0-9 or A-F gives
			// 0xF0 instead, so "a5" or "5" both give 0xF0.
			string znak1VHex = burstChar;

			byte Ppom = 0;

			for (int q = 0; q < 2; q++)
			{
				if (znak1VHex.Length == 2)
				{
					if (q == 1)
					{
						// The first digit is shifted up one hex place before the second digit is
						// added.
						Ppom *= 16;
					}

					if (znak1VHex[q] >= 'A' && znak1VHex[q] <= 'F')
					{
						Ppom += (byte)((znak1VHex[q] - 'A') + 10);
					}
					else if (znak1VHex[q] >= '0' && znak1VHex[q] <= '9')
					{
						Ppom += (byte)(znak1VHex[q] - '0');
					}
					else
					{
						// A bad character replaces whatever was parsed so far with 0xF0 and stops
						// parsing.
						Ppom = 0xF0;
						break;
					}
				}
				else
				{
					Ppom = 0xF0;
					break;
				}
			}

			// burstRep 0 gives an empty array, so SendBurst writes nothing but still waits
			// BurstDelay; a negative count makes the array allocation throw.
			this.burstArray = new byte[burstRep];
			for (int i = 0; i < burstRep; i++)
			{
				this.burstArray[i] = Ppom;
			}
		}

		/// <summary>
		/// The crc 16.
		/// </summary>
		/// <param name="vstup">
		/// The vstup.
		/// </param>
		/// <param name="len">
		/// The len.
		/// </param>
		/// <param name="crc">
		/// The crc.
		/// </param>
		/// <returns>
		/// The System.UInt32.
		/// </returns>
		public uint CRC16(byte[] vstup, uint len, uint crc)
		{
			// Table-driven CRC over the first len bytes of vstup, processing each byte as two
			// 4-bit lookups in crc16l and crc16h. Every caller seeds with 0xFFFF and passes Length
			// - 2 so the two trailing CRC slots are excluded. No final XOR is applied, so passing
			// a previous result as crc continues the same checksum over a following buffer. len
			// larger than the array makes the indexing throw.
			uint ds;
			for (uint i = 0; i < len; i++)
			{
				ds = vstup[i];
				ds ^= crc;
				// Only the low 8 bits of ds select table entries (low nibble into crc16l, high
				// nibble into crc16h), and crc >> 8 drops the byte just consumed, so a 16-bit seed
				// keeps the result within 16 bits.
				crc = this.crc16l[ds & 0xf] ^ this.crc16h[(ds & 0xf0) >> 4] ^ (crc >> 8);
			}

			return crc;
		}

		/// <summary>
		/// The spracovanie dat hw sw.
		/// </summary>
		/// <param name="Data">
		/// The data.
		/// </param>
		/// <param name="DlzkaDat">
		/// The dlzka dat.
		/// </param>
		/// <returns>
		/// The System.Boolean.
		/// </returns>
		private bool SpracovanieDatHwSw(byte[] Data, int DlzkaDat)
		{
			// Incoming bytes are logged with an "R: " prefix before any validation, so rejected
			// replies still appear in the log.
			this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DlzkaDat).Replace("-", " "));
			// The device address is taken from reply byte 0 before the reply is checked, so even a
			// rejected reply changes the address later frames are built with.
			this.appConfig.AdresaZariadenia = Data[0];

			// Byte 1 must be 3; anything else rejects the reply with no further change.
			if (Data[1] != 3)
			{
				return false;
			}

			// Only a reply of exactly 9 bytes is decoded; any other length returns false after the
			// address has already been updated.
			if (DlzkaDat == 9)
			{
				// prijatie uspesne
				byte HwSWIdent = Data[4];
				string sHwIdent, sSwIdent;
				byte tempSW;
				string vypis;

				// Byte 4 packs two versions: the high nibble is the hardware version and the low
				// nibble the software version, each logged as one hex digit, so 0x2A logs HwVer=2
				// and SwVer=A.
				byte hwIdenttemp = (byte)(HwSWIdent / 16);
				sHwIdent = hwIdenttemp.ToString("X");

				byte tempTS = (byte)(HwSWIdent / 16);
				// The same high nibble picks TimeStep: 0 or 1 give 125, 2 gives 50, and 3 through
				// 15 give 100; for 0x2A the value is 50.
				switch (tempTS)
				{
				case 0:
				case 1:
					this.appConfig.TimeStep = 125;
					break;
				case 2:
					this.appConfig.TimeStep = 50;
					break;
				default:
					this.appConfig.TimeStep = 100;
					break;
				}

				byte swIdenttemp = (byte)(HwSWIdent % 16);
				sSwIdent = swIdenttemp.ToString("X");

				// Byte 3 is a bit field: bits 0-2 pick the temperature sensor, bit 3 the clock,
				// bits 4-5 the pressure sensor and bits 6-7 must both be clear for the humidity
				// sensor. ActiveTemp, ActiveRH and ActivePress set here decide which frames
				// WriteConfig and ReadConfig queue and which states RunSend visits.
				tempSW = Data[3];

				vypis = "I: " + "HwVer=" + sHwIdent + ", " + "SwVer=" + sSwIdent + ", " + "Hw=";
				// Values 0 to 3 in the low three bits name a temperature sensor type; 4 to 7 mean
				// none, so ActiveTemp becomes false. Example: byte 3 = 0x11 gives 1, the second
				// type.
				int tempitemType = 0x7 & tempSW;
				switch (tempitemType)
				{
				case 0:
					vypis = vypis + "TMP75";
					this.appConfig.ActiveTemp = true;
					break;
				case 1:
					vypis = vypis + "TMP175";
					this.appConfig.ActiveTemp = true;
					break;
				case 2:
					vypis = vypis + "TMP275";
					this.appConfig.ActiveTemp = true;
					break;
				case 3:
					vypis = vypis + "MCP9804";
					this.appConfig.ActiveTemp = true;
					break;
				default:
					vypis = vypis + "NoTMP";
					this.appConfig.ActiveTemp = false;
					break;
				}

				// Any bit set in 0xC0 marks the humidity sensor absent; with 0x11 both bits are
				// clear, so ActiveRH is true.
				int tempitemType2 = 0xC0 & tempSW;
				if (tempitemType2 == 0)
				{
					this.appConfig.ActiveRH = true;
					vypis = vypis + ", " + "SHT75";
				}
				else
				{
					vypis = vypis + ", " + "NoRH";
					this.appConfig.ActiveRH = false;
				}

				// Only 0x10 and 0x20 mark a pressure sensor; 0x00 and 0x30 both leave ActivePress
				// false. With 0x11 the masked value is 0x10, the first pressure type.
				int tempitemType3 = 0x30 & tempSW;
				switch (tempitemType3)
				{
				case 0x10:
					vypis = vypis + ", " + "MPL115";
					this.appConfig.ActivePress = true;
					break;
				case 0x20:
					vypis = vypis + ", " + "BMP085";
					this.appConfig.ActivePress = true;
					break;
				default:
					vypis = vypis + ", " + "NoPRES";
					this.appConfig.ActivePress = false;
					break;
				}

				// Bit 3 only affects the logged text; with 0x11 it is clear and the 32kHz label is
				// appended.
				int tempitemType4 = 0x8 & tempSW;
				switch (tempitemType4)
				{
				case 0:
					vypis = vypis + ", " + "32kHz";
					break;
				case 0x8:
					vypis = vypis + ", " + "7.3MHz";
					break;
				}

				// Bytes 5 and 6 are appended as four hex digits in parentheses, high byte first.
				vypis = vypis + ", (" + Data[5].ToString("X2") + Data[6].ToString("X2") + ")";
				this.AddTextF.Invoke(vypis);
			}
			else
			{
				return false;
			}

			// True only for a 9-byte reply with 3 in byte 1.
			return true;
		}

		/// <summary>
		/// The run scan.
		/// </summary>
		private void RunScan()
		{
			// Searches for the device's baud rate: for each speed index 0 to 8 (300 up to 76800
			// baud) it reopens the port, sends SimpleRepeat plain requests and then BurstRepeat
			// burst-prefixed ones, and moves on only when all of them went unanswered. The first
			// reply stops the search. The scan always starts at index 0, not at the configured
			// Speed.
			byte[] Data = new byte[100];
			int DataPos = 0;
			this.AddTextF.Invoke("I: " + "Start Scanning...");

			this.pokracovat = true;
			bool change = true;
			int speed = 0;
			int repSimple = 0;
			int repBurst = 0;
			// Timeout starts true so the first pass sends a request before trying to read.
			bool Timeout = true;
			this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
			while (this.pokracovat)
			{
				try
				{
					// A speed change closes the current port, including one opened by ScanConnect,
					// and opens a new one with the same framing but the new baud rate.
					if (change)
					{
						// speed2 is 300 * 2^speed, so index 3 gives 2400 and index 8 gives 76800.
						int speed2 = (int)(300 * Math.Pow(2, speed));
						change = false;

						if (this.serialPort != null)
						{
							this.serialPort.Close();
						}

						this.AddTextF.Invoke("I: Chnage Speed : " + speed2);
						this.serialPort = new SerialPort(
							this.appConfig.CommPort,
							speed2,
							(Parity)this.appConfig.Parity,
							this.appConfig.DataBits + 6,
							(StopBits)(this.appConfig.StopBits + 1));
						// WriteTimeout keeps a blocked write from hanging the scan; the read
						// timeout is reset to the long first-byte value for each new speed.
						this.serialPort.WriteTimeout = 1000;
						this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;

						this.serialPort.Open();
					}
				}
				catch (Exception)
				{
					// If a port cannot be opened at some speed the scan gives up and falls through
					// to the not-found messages.
					break;
				}

				try
				{
					// Send
					if (Timeout)
					{
						// With SimpleRepeat 2 and BurstRepeat 1 each speed gets two plain
						// requests, then one with the burst, then the speed advances; each request
						// waits up to CommTimeOut for a first byte.
						if (repSimple < this.appConfig.SimpleRepeat)
						{
							this.SendHwSwPacket(false);
							repSimple++;
						}
						else if (repBurst < this.appConfig.BurstRepeat)
						{
							this.SendHwSwPacket(true);
							repBurst++;
						}
						else
						{
							repSimple = 0;
							repBurst = 0;
							// Index 8 is the last one tried; after it pokracovat is cleared and
							// the loop ends at the while check before any reopen.
							if (speed < 8)
							{
								speed++;
							}
							else
							{
								this.pokracovat = false;
							}

							change = true;
							// continue skips the read so the next pass reopens the port at the new
							// speed, or exits if the search is over.
							continue;
						}
					}

					this.serialPort.Read(Data, DataPos, 1);
					DataPos++;
					// Once a byte has arrived no new request is sent; the loop keeps reading until
					// the shorter gap timeout ends the frame.
					Timeout = false;

					this.serialPort.ReadTimeout = this.appConfig.TimeoutPrePrijemDalsiehoZnaku;
				}
				catch (TimeoutException)
				{
					// Here a timeout either ends a reply or means no answer, which triggers the
					// next request on the following pass.
					Timeout = true;
					if (DataPos != 0)
					{
						// Only byte 1 is checked, not the length; the return value of
						// SpracovanieDatHwSw is ignored, so the address is adopted from byte 0
						// either way while the feature flags change only for a 9-byte reply.
						if (Data[1] == 3)
						{
							this.AddTextF.Invoke(
								"I: " + "Device found on the speed: " + ((int)(300 * Math.Pow(2, speed))));
							this.SpracovanieDatHwSw(Data, DataPos);
							// ChangeSpeed receives the speed index, not the baud rate: a device
							// found at 9600 baud reports 5. The port is left open at that speed.
							this.ChangeSpeed.Invoke(speed);
							this.AddTextF.Invoke("I: " + "Stop Scanning...");
							this.EndScan.Invoke();
							return;
						}
						else
						{
							// A reply whose byte 1 is not 3 ends the scan at once; no further
							// speeds are tried.
							this.AddTextF.Invoke("I: " + "Read faild data...");
							this.EndScan.Invoke();
							return;
						}
					}
					else
					{
						// No bytes at all just logs the failure; Timeout is already true, so the
						// next pass sends the next request.
						this.AddTextF.Invoke("I: " + "Read Faild [TimeOut]");
						DataPos = 0;
					}
				}
				catch
				{
					// Any other read exception ends the scan and falls through to the not-found
					// messages.
					this.pokracovat = false;
				}
			}

			// Reached when every speed went unanswered, a port could not be opened, or a read
			// failed with a non-timeout error.
			this.AddTextF.Invoke("I: " + "Could not find device...");
			this.AddTextF.Invoke("I: " + "Stop Scanning...");
			this.EndScan.Invoke();
		}

		/// <summary>
		/// The close.
		/// </summary>
		public void Close()
		{
			// Closing the port makes a pending Read in a worker loop throw a non-timeout
			// exception, which those loops treat as a signal to stop.
			this.serialPort.Close();
		}

		/// <summary>
		/// The scan connect.
		/// </summary>
		/// <returns>
		/// The System.Boolean.
		/// </returns>
		public bool ScanConnect()
		{
			// Opens a port only when none exists; if one is already open, for example from
			// Connect, it is kept unchanged and true is returned. RunScan later closes and reopens
			// it at each speed anyway.
			if (this.serialPort == null)
			{
				try
				{
					this.serialPort = new SerialPort(
						this.appConfig.CommPort,
						(int)(300 * Math.Pow(2, this.appConfig.Speed)),
						(Parity)this.appConfig.Parity,
						this.appConfig.DataBits + 6,
						(StopBits)(this.appConfig.StopBits + 1));
					this.serialPort.WriteTimeout = 1000;

					try
					{
						this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
					}
					catch
					{
						// Same fallback as in Connect: a CommTimeOut the setter rejects becomes
						// 5000 ms.
						this.serialPort.ReadTimeout = 5000;
					}

					this.serialPort.Open();
				}
				catch (Exception)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// The start scan.
		/// </summary>
		public void StartScan()
		{
			// The scan runs on its own thread; its end is reported through EndScan and
			// ChangeSpeed.
			this.komunikacneVlakno = new Thread(this.RunScan);
			this.komunikacneVlakno.Start();
		}

		/// <summary>
		/// The new address.
		/// </summary>
		/// <param name="address">
		/// The address.
		/// </param>
		public void NewAddress(byte address)
		{
			// Frame layout used for every write here: address, 0x10, two register bytes (here 0x00
			// 0x08), two bytes holding 1, a 0x02 byte, two data bytes, then the CRC. The new
			// address goes into the low data byte at index 8, while byte 0 still holds the current
			// address so the device being renamed receives the frame.
			byte[] commandWrite = { 0, 0x10, 0, 0x08, 0, 1, 0x02, 0, 0, 0, 0 };
			commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
			commandWrite[0 + 8] = address;

			uint crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

			commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
			commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
			// The frame is appended to the shared queue, and RunSend sends whatever is at the
			// head, so it goes out first only when the queue was empty.
			this.ZoznamPrikazov.Add(commandWrite);
			// State 1 makes RunSend accept an 8-byte reply with 16 in byte 1, 8 in byte 3 and 1 in
			// byte 5, and adopt the address in reply byte 0.
			this.CommandState = 1;
			this.komunikacneVlakno = new Thread(this.RunSend);
			this.komunikacneVlakno.Start();
		}

		/// <summary>
		/// The run send.
		/// </summary>
		private void RunSend()
		{
			// The lock makes a second RunSend or a RunRead wait until this dialogue finishes, so
			// two threads never read from the port at once.
			lock (this.RunSendObject)
			{
				byte[] Data = new byte[100];
				int DataPos = 0;
				this.AddTextF.Invoke("I: " + "Starting Send Configuration...");

				// odosli to iste co sa odosiela v SendBurst();
				if (this.ZoznamPrikazov.Count > 0)
				{
					// The head of the queue is sent with the burst first and removed only after it
					// has been written and logged.
					this.SendBurst();

					if (this.appConfig.RTSType == 1)
					{
						this.serialPort.RtsEnable = true;
					}

					if (this.appConfig.RTSType == 2)
					{
						this.serialPort.RtsEnable = false;
					}

					this.serialPort.Write(this.ZoznamPrikazov[0], 0, this.ZoznamPrikazov[0].Length);

					if (this.appConfig.RTSType > 0)
					{
						if (this.appConfig.RTSTimeout != -1)
						{
							Thread.Sleep(this.appConfig.RTSTimeout);
						}
						else
						{
							Thread.Sleep(this.appConfig.RTSTimeout_9600);
						}
					}

					if (this.appConfig.RTSType == 1)
					{
						this.serialPort.RtsEnable = false;
					}

					if (this.appConfig.RTSType == 2)
					{
						this.serialPort.RtsEnable = true;
					}

					this.AddTextF.Invoke("S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

					// Remove matches by reference, and element 0 is passed, so exactly the frame
					// just sent is dropped.
					this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
				}
				else
				{
					// An empty queue returns at once, before the receive loop and without any
					// ConfigMessageBox call.
					this.AddTextF.Invoke(" No Data To Send...");
					return;
				}

				// Only the log line depends on the starting state here; the state then decides how
				// the first reply is checked.
				switch (this.CommandState)
				{
				case 1: // ziadost o zmenu adresy
					this.ChangeAddressText.Invoke("New address send...");

					break;
				case 2: // Nastavenie CPU_Sensors
					this.AddTextF.Invoke("Send CPU-Sensors Set Packet...");

					break;
				case 3: // Čítanie konfigurácie
					this.AddTextF.Invoke("Read CPU-Sensors Configuration...");

					break;
				}

				// Same framing as Run: CommTimeOut for the first byte, then the shorter gap
				// timeout once data has arrived.
				this.pokracovat = true;
				bool Timeout = false;
				bool KoniecPrikazov = false;

				this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
				while (this.pokracovat)
				{
					try
					{
						this.serialPort.Read(Data, DataPos, 1);
						DataPos++;
						this.serialPort.ReadTimeout = this.appConfig.TimeoutPrePrijemDalsiehoZnaku;
					}
					catch (TimeoutException)
					{
						Timeout = true;
					}
					catch
					{
						this.pokracovat = false;
					}

					if (Timeout)
					{
						Timeout = false;
						if (DataPos != 0)
						{
							// One reply is handled per state. A write acknowledgment must be 8
							// bytes with 16 in byte 1, the register number sent in byte 3 and 1 in
							// byte 5; a read reply must be 7 bytes with 3 in byte 1 and 2 in byte
							// 2, the value being in byte 3 or 4. A failed check sets
							// KoniecPrikazov, but the next queued frame is still sent.
							switch (this.CommandState)
							{
							case 0:

								// Spracovanie Dat
								this.SpracovanieDatHwSw(Data, DataPos);
								// State 0 handles an identification reply and keeps the loop
								// running only while queued frames remain; with an empty queue
								// KoniecPrikazov is set and the loop stops.
								this.ActivateReadData.Invoke(true);

								// koniec komunikacie
								this.pokracovat = false;

								// odosli to iste co sa odosiela v SendBurst();
								if (this.ZoznamPrikazov.Count > 0)
								{
									// The loop is re-enabled only because another frame is about
									// to be sent and its reply must be read.
									this.pokracovat = true;

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									KoniecPrikazov = true;
								}

								break;
							case 1: // zmena adresy
								// Address change: the acknowledgment must echo register 8 in byte
								// 3.
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 8) && (Data[5] == 1))
								{
									// On success the address is taken from the reply, so later
									// frames are built for the renamed device.
									this.appConfig.AdresaZariadenia = Data[0];
									this.ChangeAddressText.Invoke("Changed OK");
								}
								else
								{
									this.ChangeAddressText.Invoke("Changed Error");
									KoniecPrikazov = true;
								}

								// koniec komunikacie
								this.pokracovat = false;

								// The form is unlocked and the state returns to 0 whether the
								// change succeeded or not.
								this.ConfigBlock.Invoke(true);
								this.CommandState = 0;

								break;
							case 2: // nastavenie CPU:sensors
								// CPU settings acknowledgment: byte 3 must be 10, the register of
								// the first frame WriteConfig queues.
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 10) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "CPU-Sensors Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "CPU-Sensors Set Error...");
									KoniecPrikazov = true;
								}

								// The next state follows the order WriteConfig queued the frames:
								// temperature (4), else humidity (6), else pressure (8). Example
								// with only humidity active: states go 2, then 6, then 7.
								if (this.ZoznamPrikazov.Count > 0)
								{
									if (this.appConfig.ActiveTemp)
									{
										this.CommandState = 4;
										this.AddTextF.Invoke("I: " + "Write Temp Sensor Configuration...");
									}
									else
									{
										if (this.appConfig.ActiveRH)
										{
											this.CommandState = 6;
											this.AddTextF.Invoke("I: " + "Write RH Sensor Configuration...");
										}
										else
										{
											if (this.appConfig.ActivePress)
											{
												this.CommandState = 8;
												this.AddTextF.Invoke("I: " + "Write Press Sensor Time To Read...");
											}
											else
											{
												this.ZoznamPrikazov.Clear();
												this.ConfigBlock.Invoke(true);
												this.pokracovat = false;
												this.CommandState = 0;
												// This break leaves the switch, so the send below is
												// skipped and the loop ends with the queue cleared.
												break;
											}
										}
									}

									// The frame sent is the head of the queue, which is the one
									// the new state expects an answer to.
									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;
							case 3: // citanie konfiguracie z CPU_Sensors
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Reading the CPU settings returns both data bytes, sent to form
								// fields 1 and 2 in that order.
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									this.ConfigReadForm.Invoke(1, Data[3]);
									this.ConfigReadForm.Invoke(2, Data[4]);
									this.AddTextF.Invoke("I: " + "Read CPU-Sensors OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Read CPU-Sensors Error...");
									KoniecPrikazov = true;
								}

								// Same order as the frames ReadConfig queued: temperature (9),
								// else humidity (11), else pressure (13).
								if (this.ZoznamPrikazov.Count > 0)
								{
									if (this.appConfig.ActiveTemp)
									{
										this.CommandState = 9;
										this.AddTextF.Invoke("I: " + "Read Temp Sensor Configuration...");
									}
									else
									{
										if (this.appConfig.ActiveRH)
										{
											this.CommandState = 11;
											this.AddTextF.Invoke("I: " + "Read RH Sensor Configuration...");
										}
										else
										{
											if (this.appConfig.ActivePress)
											{
												this.CommandState = 13;
												this.AddTextF.Invoke("I: " + "Read Press Sensor Time To Read...");
											}
											else
											{
												this.ZoznamPrikazov.Clear();
												this.ConfigBlock.Invoke(true);
												this.pokracovat = false;
												this.CommandState = 0;
												break;
											}
										}
									}

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;

							// nastavenia temp senzoru
							case 4: // nastavenie Sensors Temp
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Temperature settings acknowledgment: byte 3 must be 11.
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 11) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "Temp-Sensors Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Temp-Sensors Error...");
									KoniecPrikazov = true;
								}

								// WriteConfig always queues the temperature time frame right after
								// the temperature settings frame, so state 5 follows without
								// checking a flag.
								if (this.ZoznamPrikazov.Count > 0)
								{
									this.CommandState = 5;
									this.AddTextF.Invoke("I: " + "Write Temp Sensor Time To Read...");

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;
							case 5: // nastavenie Sensors Temp Time to Read
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Temperature time acknowledgment: byte 3 must be 12.
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 12) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "Temp Sensor Time To Read Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Temp Sensor Time To Read Set Error...");
									KoniecPrikazov = true;
								}

								// After the temperature frames, humidity (6) or pressure (8) comes
								// next; with neither active the queue is cleared and the sequence
								// ends.
								if (this.ZoznamPrikazov.Count > 0)
								{
									if (this.appConfig.ActiveRH)
									{
										this.CommandState = 6;
										this.AddTextF.Invoke("I: " + "Write RH Sensor Configuration...");
									}
									else
									{
										if (this.appConfig.ActivePress)
										{
											this.CommandState = 8;
											this.AddTextF.Invoke("I: " + "Write Press Sensor Time To Read...");
										}
										else
										{
											this.ZoznamPrikazov.Clear();
											this.ConfigBlock.Invoke(true);
											this.pokracovat = false;
											this.CommandState = 0;
											break;
										}
									}

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;

							// nastavenia RH senzoru
							case 6: // nastavenie Sensors RH
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Humidity settings acknowledgment: byte 3 must be 16.
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 16) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Error...");
									KoniecPrikazov = true;
								}

								// The humidity time frame always follows the humidity settings
								// frame in the queue, so state 7 is next.
								if (this.ZoznamPrikazov.Count > 0)
								{
									this.CommandState = 7;
									this.AddTextF.Invoke("I: " + "Write RH Sensor Time To Read...");

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;
							case 7: // nastavenie Sensors RH Time to Read
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Humidity time acknowledgment: byte 3 must be 17.
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 17) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Time To Read Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Time To Read Set Error...");
									KoniecPrikazov = true;
								}

								if (this.ZoznamPrikazov.Count > 0)
								{
									// Pressure is the only frame that can follow; without
									// ActivePress the remaining queue is cleared and the sequence
									// ends.
									if (this.appConfig.ActivePress)
									{
										this.CommandState = 8;
										this.AddTextF.Invoke("I: " + "Write Press Sensor Time To Read...");
									}
									else
									{
										this.ZoznamPrikazov.Clear();
										this.ConfigBlock.Invoke(true);
										this.pokracovat = false;
										this.CommandState = 0;
										break;
									}

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;

							// nastavenia Pressure senzoru
							case 8: // nastavenie Sensors Press Time to Read
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Pressure time acknowledgment: byte 3 must be 18. This is the
								// last write state, so the sequence ends here whatever is left in
								// the queue.
								if ((DataPos == 8) && (Data[1] == 16) && (Data[3] == 18) && (Data[5] == 1))
								{
									this.AddTextF.Invoke("I: " + "Press Sensor Time To Read Set OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Press Sensor Time To Read Set Error...");
									KoniecPrikazov = true;
								}

								this.ConfigBlock.Invoke(true);
								this.pokracovat = false;
								this.CommandState = 0;
								break;

							// Citanie konfiguracie senzoru TEMP
							case 9: // citanie konfiguracie temp
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									// The temperature setting is taken from byte 3, the high data
									// byte, matching WriteConfig, which writes TempRes into the
									// high data byte of its frame.
									this.ConfigReadForm.Invoke(3, Data[3]);

									this.AddTextF.Invoke("I: " + "Temp-Sensor Read OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Temp-Sensor Read Error...");
									KoniecPrikazov = true;
								}

								// The temperature time request is always queued right after the
								// temperature settings request, so state 10 follows.
								if (this.ZoznamPrikazov.Count > 0)
								{
									this.CommandState = 10;
									this.AddTextF.Invoke("I: " + "Read Temp Sensor Time To Read...");

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;
							case 10: // citanie konfiguracie temp TimeToRead
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									// The other read states take the low data byte, byte 4, as
									// their value.
									this.ConfigReadForm.Invoke(4, Data[4]);
									this.AddTextF.Invoke("I: " + "Temp Sensor Time To Read OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Temp Sensor Time To Read Error...");
									KoniecPrikazov = true;
								}

								// After the temperature reads, humidity (11) or pressure (13)
								// comes next; with neither active the sequence ends.
								if (this.ZoznamPrikazov.Count > 0)
								{
									if (this.appConfig.ActiveRH)
									{
										this.CommandState = 11;
										this.AddTextF.Invoke("I: " + "Read RH Sensor Configuration...");
									}
									else
									{
										if (this.appConfig.ActivePress)
										{
											this.CommandState = 13;
											this.AddTextF.Invoke("I: " + "Read Press Sensor Time To Read...");
										}
										else
										{
											this.ZoznamPrikazov.Clear();
											this.ConfigBlock.Invoke(true);
											this.pokracovat = false;
											this.CommandState = 0;
											break;
										}
									}

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;

							// Citanie konfiguracie senzoru RH
							case 11: // citanie konfiguracie RH
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									// The humidity setting is passed as form field 5.
									this.ConfigReadForm.Invoke(5, Data[4]);

									this.AddTextF.Invoke("I: " + "RH Sensor Read OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Read Error...");
									KoniecPrikazov = true;
								}

								// The humidity time request is always queued next, so state 12
								// follows.
								if (this.ZoznamPrikazov.Count > 0)
								{
									this.CommandState = 12;
									this.AddTextF.Invoke("I: " + "Read RH Sensor Time To Read...");

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;
							case 12: // citanie konfiguracie RH TimeToRead
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									// The humidity time is passed as form field 6.
									this.ConfigReadForm.Invoke(6, Data[4]);
									this.AddTextF.Invoke("I: " + "RH Sensor Time To Read OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "RH Sensor Time To Read Error...");
									KoniecPrikazov = true;
								}

								if (this.ZoznamPrikazov.Count > 0)
								{
									// Only the pressure read can follow; without ActivePress the
									// queue is cleared and the sequence ends.
									if (this.appConfig.ActivePress)
									{
										this.CommandState = 13;
										this.AddTextF.Invoke("I: " + "Write Press Sensor Time To Read...");
									}
									else
									{
										this.ZoznamPrikazov.Clear();
										this.ConfigBlock.Invoke(true);
										this.pokracovat = false;
										this.CommandState = 0;
										break;
									}

									this.SendBurst();

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = true;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = false;
									}

									this.serialPort.Write(
										this.ZoznamPrikazov[0],
										0,
										this.ZoznamPrikazov[0].Length);

									if (this.appConfig.RTSType > 0)
									{
										if (this.appConfig.RTSTimeout != -1)
										{
											Thread.Sleep(this.appConfig.RTSTimeout);
										}
										else
										{
											Thread.Sleep(this.appConfig.RTSTimeout_9600);
										}
									}

									if (this.appConfig.RTSType == 1)
									{
										this.serialPort.RtsEnable = false;
									}

									if (this.appConfig.RTSType == 2)
									{
										this.serialPort.RtsEnable = true;
									}

									this.AddTextF.Invoke(
										"S: " + BitConverter.ToString(this.ZoznamPrikazov[0]).Replace("-", " "));

									this.ZoznamPrikazov.Remove(this.ZoznamPrikazov[0]);
								}
								else
								{
									this.ConfigBlock.Invoke(true);
									this.pokracovat = false;
									this.CommandState = 0;
									break;
								}

								break;

							// Citanie konfiguracie senzoru Press
							case 13: // citanie konfiguracie Press TimeToRead
								this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DataPos).Replace("-", " "));
								// Last read state: the pressure time goes to form field 7 and the
								// sequence ends.
								if ((DataPos == 7) && (Data[1] == 3) && (Data[2] == 2))
								{
									this.ConfigReadForm.Invoke(7, Data[4]);
									this.AddTextF.Invoke("I: " + "Press Sensor Time To Read OK...");
								}
								else
								{
									this.AddTextF.Invoke("I: " + "Press Sensor Time To Read Error...");
									KoniecPrikazov = true;
								}

								this.ConfigBlock.Invoke(true);
								this.pokracovat = false;
								this.CommandState = 0;
								break;
							}

							// Resetting DataPos makes the next reply fill the buffer from index 0;
							// bytes beyond it stay from earlier replies, but every check above is
							// bounded by DataPos.
							DataPos = 0;
						}
						else
						{
							// No reply at all ends the sequence as failed and re-enables the form;
							// the unsent frames are dropped so the next sequence starts clean.
							this.AddTextF.Invoke("I: " + "Communication TimeOut...");

							// Ziadna Komunikacia
							this.ZoznamPrikazov.Clear();
							KoniecPrikazov = true;
							this.pokracovat = false;
							this.ConfigBlock.Invoke(true);
							this.CommandState = 0;

							DataPos = 0;
						}
					}
				}

				// The summary goes to ConfigMessageBox with 0 for a read and 1 for a write, plus
				// KoniecPrikazov, which is true if any step failed or timed out; read is checked
				// first, and each flag is cleared after use.
				this.AddTextF.Invoke("I: " + "End Executing...");
				if (this.PrebiehajuceCitanie)
				{
					this.ConfigMessageBox.Invoke(0, KoniecPrikazov);
					this.PrebiehajuceCitanie = false;
				}
				else
				{
					if (this.PrebiehajuciZapis)
					{
						this.ConfigMessageBox.Invoke(1, KoniecPrikazov);
						this.PrebiehajuciZapis = false;
					}
				}
			}
		}

		/// <summary>
		/// The write config.
		/// </summary>
		/// <param name="CPUByte">
		/// The CPU byte.
		/// </param>
		/// <param name="SensorsByte">
		/// The sensors byte.
		/// </param>
		/// <param name="TempRes">
		/// The temp res.
		/// </param>
		/// <param name="TempTimeToRead">
		/// The temp time to read.
		/// </param>
		/// <param name="RHRes">
		/// The rh res.
		/// </param>
		/// <param name="RHTimeToRedy">
		/// The rh time to redy.
		/// </param>
		/// <param name="PressTimeToRead">
		/// The press time to read.
		/// </param>
		public void WriteConfig(
			byte CPUByte,
			byte SensorsByte,
			byte TempRes,
			byte TempTimeToRead,
			byte RHRes,
			byte RHTimeToRedy,
			byte PressTimeToRead)
		{
			// The form is locked before any frame is queued; RunSend unlocks it through
			// ConfigBlock(true) on every path that ends the sequence.
			this.ConfigBlock.Invoke(false);
			this.PrebiehajuciZapis = true;
			byte[] commandWrite = { 0, 0x10, 0, 0x0A, 0, 1, 0x02, 0, 0, 0, 0 };
			// CPUByte goes into the high data byte and SensorsByte into the low one of the
			// register 10 frame.
			commandWrite[7] = CPUByte;
			commandWrite[8] = SensorsByte;
			commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
			uint crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

			commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
			commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
			this.ZoznamPrikazov.Add(commandWrite);

			// Frames are queued in a fixed order: register 10, then 11 and 12 if ActiveTemp, 16
			// and 17 if ActiveRH, and 18 if ActivePress, which is the order RunSend's states 2, 4,
			// 5, 6, 7 and 8 expect. At most six frames are queued.
			if (this.appConfig.ActiveTemp)
			{
				commandWrite = new byte[] { 0, 0x10, 0, 0x0B, 0, 1, 0x02, 0, 0, 0, 0 };
				// Unlike the other settings, TempRes goes into the high data byte at index 7.
				commandWrite[7] = TempRes;
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);

				commandWrite = new byte[] { 0, 0x10, 0, 0x0C, 0, 1, 0x02, 0, 0, 0, 0 };
				commandWrite[8] = TempTimeToRead;
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			if (this.appConfig.ActiveRH)
			{
				commandWrite = new byte[] { 0, 0x10, 0, 0x10, 0, 1, 0x02, 0, 0, 0, 0 };
				commandWrite[8] = RHRes;
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);

				commandWrite = new byte[] { 0, 0x10, 0, 0x11, 0, 1, 0x02, 0, 0, 0, 0 };
				commandWrite[8] = RHTimeToRedy;
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			if (this.appConfig.ActivePress)
			{
				commandWrite = new byte[] { 0, 0x10, 0, 0x12, 0, 1, 0x02, 0, 0, 0, 0 };
				commandWrite[8] = PressTimeToRead;
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);

				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			// CommandState must be set before the thread starts, because RunSend reads it to
			// interpret the first reply.
			this.CommandState = 2;
			this.komunikacneVlakno = new Thread(this.RunSend);
			this.komunikacneVlakno.Start();
		}

		/// <summary>
		/// The read config.
		/// </summary>
		public void ReadConfig()
		{
			this.ConfigBlock.Invoke(false);
			this.PrebiehajuceCitanie = true;

			// Read frames are 8 bytes: address, 0x03, two register bytes, a count of 1 in two
			// bytes, then the CRC. The same registers as WriteConfig are queued in the same order,
			// so states 3, 9, 10, 11, 12 and 13 line up with them.
			byte[] commandWrite = { 0, 0x03, 0, 0x0A, 0, 1, 0, 0 };
			commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
			uint crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
			commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
			commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
			this.ZoznamPrikazov.Add(commandWrite);

			if (this.appConfig.ActiveTemp)
			{
				commandWrite = new byte[] { 0, 0x03, 0, 0x0B, 0, 1, 0, 0 };
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);

				commandWrite = new byte[] { 0, 0x03, 0, 0x0C, 0, 1, 0, 0 };
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			if (this.appConfig.ActiveRH)
			{
				commandWrite = new byte[] { 0, 0x03, 0, 0x10, 0, 1, 0, 0 };
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);

				commandWrite = new byte[] { 0, 0x03, 0, 0x11, 0, 1, 0, 0 };
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			if (this.appConfig.ActivePress)
			{
				commandWrite = new byte[] { 0, 0x03, 0, 0x12, 0, 1, 0, 0 };
				commandWrite[0] = (byte)this.appConfig.AdresaZariadenia;
				crc = this.CRC16(commandWrite, (uint)(commandWrite.Length - 2), 0xFFFF);
				commandWrite[commandWrite.Length - 2] = (byte)(crc % 256);
				commandWrite[commandWrite.Length - 1] = (byte)(crc / 256);
				this.ZoznamPrikazov.Add(commandWrite);
			}

			// State 3 makes RunSend expect the 7-byte reply to the register 10 read first.
			this.CommandState = 3;
			this.komunikacneVlakno = new Thread(this.RunSend);
			this.komunikacneVlakno.Start();
		}

		/// <summary>
		/// The run read.
		/// </summary>
		public void RunRead()
		{
			// Shares RunSendObject with RunSend, so a read waits for any configuration dialogue in
			// progress to finish.
			lock (this.RunSendObject)
			{
				byte[] Data = new byte[100];
				int DataPos = 0;
				this.AddTextF.Invoke("I: " + "Starting Read Data...");

				// The burst and its BurstDelay pause go out before the request.
				this.SendBurst();
				// ReaPacket lives in AppConfig and is updated in place with the current address
				// and a fresh CRC on every call.
				this.appConfig.ReaPacket[0] = (byte)this.appConfig.AdresaZariadenia;
				uint crc = this.CRC16(this.appConfig.ReaPacket, (uint)(this.appConfig.ReaPacket.Length - 2), 0xFFFF);

				this.appConfig.ReaPacket[this.appConfig.ReaPacket.Length - 2] = (byte)(crc % 256);
				this.appConfig.ReaPacket[this.appConfig.ReaPacket.Length - 1] = (byte)(crc / 256);

				if (this.appConfig.RTSType == 1)
				{
					this.serialPort.RtsEnable = true;
				}

				if (this.appConfig.RTSType == 2)
				{
					this.serialPort.RtsEnable = false;
				}

				this.serialPort.Write(this.appConfig.ReaPacket, 0, this.appConfig.ReaPacket.Length);

				if (this.appConfig.RTSType > 0)
				{
					if (this.appConfig.RTSTimeout != -1)
					{
						Thread.Sleep(this.appConfig.RTSTimeout);
					}
					else
					{
						Thread.Sleep(this.appConfig.RTSTimeout_9600);
					}
				}

				if (this.appConfig.RTSType == 1)
				{
					this.serialPort.RtsEnable = false;
				}

				if (this.appConfig.RTSType == 2)
				{
					this.serialPort.RtsEnable = true;
				}

				this.AddTextF.Invoke("S: " + BitConverter.ToString(this.appConfig.ReaPacket).Replace("-", " "));
				this.pokracovat = true;
				bool Timeout = false;
				// Same framing as the other loops: a long wait for the first byte, then the gap
				// timeout.
				this.serialPort.ReadTimeout = this.appConfig.CommTimeOut;
				while (this.pokracovat)
				{
					try
					{
						this.serialPort.Read(Data, DataPos, 1);
						DataPos++;
						this.serialPort.ReadTimeout = this.appConfig.TimeoutPrePrijemDalsiehoZnaku;
					}
					catch (TimeoutException)
					{
						Timeout = true;
					}
					catch
					{
						this.pokracovat = false;
					}

					if (Timeout)
					{
						Timeout = false;
						if (DataPos != 0)
						{
							// Only a reply whose byte 1 is not 3 counts as an error here; a type 3
							// reply shorter than 13 bytes returns true but adds no row.
							if (!this.SpracovanieDat(Data, DataPos))
							{
								this.ChangeErrorCount.Invoke();
								this.AddTextF.Invoke("I: " + "TimeOut");
								this.AddTimeoutRow.Invoke();
							}

							// Reading is re-enabled on the form after every reply, valid or not.
							this.ActivateReadData.Invoke(true);

							// Spracovanie Dat
							this.pokracovat = false;
						}
						else
						{
							// No reply at all is counted as an error and recorded as a timeout
							// row, just like a rejected reply.
							this.pokracovat = false;
							this.ChangeErrorCount.Invoke();
							this.AddTextF.Invoke("I: " + "TimeOut");
							this.AddTimeoutRow.Invoke();
							this.ActivateReadData.Invoke(true);
						}

						DataPos = 0;
					}
				}

				this.AddTextF.Invoke("I: " + "Stop reading...");
			}
		}

		/// <summary>
		/// The spracovanie dat.
		/// </summary>
		/// <param name="Data">
		/// The data.
		/// </param>
		/// <param name="DlzkaDat">
		/// The dlzka dat.
		/// </param>
		/// <returns>
		/// The System.Boolean.
		/// </returns>
		private bool SpracovanieDat(byte[] Data, int DlzkaDat)
		{
			// Turns one measurement reply into values for a table row. Byte 1 is the reply type,
			// and only type 3 with at least 13 bytes produces a row. Bytes 3-4 hold the first
			// temperature, 5-6 the raw humidity, 7-8 the second raw temperature and 9-10 the
			// status, each high byte first.
			this.AddTextF.Invoke("R: " + BitConverter.ToString(Data, 0, DlzkaDat).Replace("-", " "));

			float temperatureConstant = -39.65f;
			float temperatureVoltCoefficient = 0.01f;

			float humidityConstant = -4f;
			float humidityLinearCoefficient = 0.0405f;
			float humidityQuadCoefficients = -0.0000028f;
			float humidityTemperatureConstant = 0.01f;
			float humidityTemperatureLinearCoefficient = 0.00008f;

			byte type = Data[1];
			switch (type)
			{
			case 3:
				{
					// prijatie uspesne 
					if (DlzkaDat >= 13)
					{
						byte a1H = Data[3];
						byte a1L = Data[4];

						byte a4H = Data[7];
						byte a4L = Data[8];

						byte DphH = Data[5];
						byte DphL = Data[6];

						byte StatusH = Data[9];
						byte StatusL = Data[10];

						short t;

						// Casting the left-shifted value to short keeps only its low 16 bits, so
						// bit 12 of the raw value becomes the sign. Example: 0x0190 (400) becomes
						// 3200 and 3200 / 128 = 25.0, while 0x1E00 becomes 0xF000, which is -4096,
						// giving -32.0.
						t = (short)((a1H * 256) + a1L);
						t = (short)(t << 3);

						float temp1 = t / 128.0f;

						// Linear conversion: a raw value of 6500 gives -39.65 + 65.00 = 25.35.
						float temperatureVolt = temperatureConstant + ((a4H * 256) + a4L) * temperatureVoltCoefficient;

						//  humidity
						float RPh = (DphH * 256) + DphL;

						// float
						float humidityNonLinear = (humidityQuadCoefficients * RPh * RPh) + (humidityLinearCoefficient * RPh)
													+ humidityConstant;

						// float
						float humidity = ((temperatureVolt - 25) * (humidityTemperatureConstant + (humidityTemperatureLinearCoefficient * RPh)))
							               + humidityNonLinear;

						// Humidity is kept within 0.1 to 100; the lower bound keeps Log10 below
						// finite.
						if (humidity > 100)
						{
							humidity = 100;
						}

						if (humidity < 0.1)
						{
							humidity = 0.1f;
						}

						// RPh is reused to hold the clamped humidity for the dew point.
						RPh = humidity;

						// float
						float dewPoint = (float)(0.66077 + (7.5 * temperatureVolt / (237.3 + temperatureVolt))
													+ (Math.Log10(RPh) - 2.0));

						// Solves for the dew point temperature: (1.0746 - 0.66077) * 237.3 /
						// (8.16077 - 1.0746) is about 13.86 for the example above.
						float dewPointTemp = (float)(((dewPoint - 0.66077) * 237.3) / (8.16077 - dewPoint));

						// Three two-bit fields are taken from StatusH: bits 7-6, bits 3-2 and bits
						// 5-4. Example 0xB4 (1011 0100) gives status1 = 2, status2 = 1 and status3
						// = 3.
						int status1 = StatusH / 64;
						int status2 = (StatusH % 16) / 4;
						int status3 = (StatusH % 64) / 16;

						// The row gets both temperatures, the clamped humidity, the dew point, the
						// three status fields and both raw status bytes.
						this.AddRow.Invoke(temp1, temperatureVolt, humidity, dewPointTemp, status1, status2, status3, StatusH, StatusL);
					}
				}

				break;
			// Any other type is logged as a decimal number and returns false, which RunRead counts
			// as an error.
			default:
				this.AddTextF.Invoke("I: " + "Error Data Type [" + type + "]");
				return false;
			}

			// A type 3 reply returns true even when it was too short to add a row.
			return true;
		}

		#endregion
	}
}
