// Example: connect to a device over TCP with a user and password, read a data point and the
// date/time, set a value, read it back, disconnect.
//   mono ProtocolExample.exe [<host> [<port> [<user> <password>]]]   (defaults: 127.0.0.1 47000 1 1234)
using System;
using System.Threading;
using Evrivik;
using Evrivik.Classes;
using Evrivik.Protocols;

namespace ProtocolExample
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			// Arguments are host, port, user and password in that order. User and password are
			// both taken only when all four arguments are given, so with three arguments the third
			// is ignored and the defaults "1" and "1234" are used.
			TcpCommSettings settings = new TcpCommSettings();
			settings.Address = args.Length > 0 ? args[0] : "127.0.0.1";
			settings.Port = args.Length > 1 ? int.Parse(args[1]) : 47000;
			settings.UserName = args.Length > 3 ? args[2] : "1";
			settings.Password = args.Length > 3 ? args[3] : "1234";

			Connection connection = new Connection();
			// Whichever of Error, UserAuthenticated or CredentialsNeeded fires first sets ready,
			// and Main waits on it before sending any action.
			ManualResetEvent ready = new ManualResetEvent(false);
			connection.StateChanged += (s, e) => Console.WriteLine("state: " + e.Connection.State);
			connection.Error += (s, e) => { Console.WriteLine("error: " + e.Message); ready.Set(); };
			connection.UserAuthenticated += (s, e) => { Console.WriteLine("logged in as {0}, rights {1}", e.UserName, connection.AccessRight); ready.Set(); };
			// A refused login sets e.Cancel instead of supplying other credentials, and ends the
			// wait.
			connection.CredentialsNeeded += (s, e) => { Console.WriteLine("login refused"); e.Cancel = true; ready.Set(); };
			connection.Connect(settings);
			// Exits with 1 when no event fires within 10 seconds, or when the event that ended the
			// wait was not a successful login; IsAuthenticated tells these two cases apart.
			if (!ready.WaitOne(10000) || !connection.IsAuthenticated)
			{
				connection.Dispose();
				return 1;
			}

			// Run blocks until the action ends, so the actions go one at a time. It returns null
			// on a timeout or an error, so ReceivedData is read only from an action that completed
			// well.
			Evrivik.Protocols.Action read = Run(connection, connection.CreateGetDataAction(false, 102));
			if (read != null)
				Console.WriteLine("IOA 102 = {0}", read.ReceivedData[0].AnalogValue);
			Evrivik.Protocols.Action clock = Run(connection, connection.GetDateTime());
			if (clock != null)
				Console.WriteLine("device date/time: {0}", Utils.EvrivikTimeToDateTime(clock.ReceivedData[0].CounterValue));
			if (Run(connection, connection.SetAnalogData(false, 102, 42.5f)) != null)
				Console.WriteLine("IOA 102 set to 42.5");
			// Point 102 is read again to show whether the value set above took effect.
			read = Run(connection, connection.CreateGetDataAction(false, 102));
			if (read != null)
				Console.WriteLine("IOA 102 = {0}", read.ReceivedData[0].AnalogValue);

			// Disconnect comes before Dispose; the early exit above only disposes.
			connection.Disconnect();
			connection.Dispose();
			return 0;
		}

		/// <summary>Queues the action and waits for it; returns it when it completed well.</summary>
		static Evrivik.Protocols.Action Run(Connection connection, Evrivik.Protocols.Action action)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			// The handler is attached before the action is queued, so an action that completes
			// quickly still sets done.
			action.Completed += a => done.Set();
			connection.AddAction(action);
			if (!done.WaitOne(20000))
			{
				Console.WriteLine("{0}: no answer", action.Type);
				return null;
			}
			// An action counts as good only when its state is CompletedOK and its error code is 0;
			// otherwise both the code and the message are printed.
			if (action.State != ActionState.CompletedOK || action.ErrorCode != 0)
			{
				Console.WriteLine("{0}: error {1} {2}", action.Type, action.ErrorCode, action.ErrorMessage);
				return null;
			}
			return action;
		}
	}
}
