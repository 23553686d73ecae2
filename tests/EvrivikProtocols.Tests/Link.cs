/*
 * Gives the tests a Connection wired to an in-process Device that listens on a loopback port
 * chosen by the system, so a test can connect, run actions and wait for their results. The
 * constructor points the settings at that port and hooks connection events that record states and
 * errors and set two wait handles. Connect resets both handles before each attempt and blocks
 * until Ready is set. Run and Ok block on each action's Completed event, and Dispose closes the
 * connection before it stops the device.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DeviceStub;
using Evrivik.Classes;
using Evrivik.Protocols;
using Xunit;
using Action = Evrivik.Protocols.Action;

namespace EvrivikProtocols.Tests
{
	/// <summary>
	/// A Connection as a caller uses it, against the device stand-in started in this process on a
	/// free loopback port.
	/// </summary>
	public sealed class Link : IDisposable
	{
		public readonly Device Device = new Device();
		public readonly Connection Connection = new Connection();
		public readonly TcpCommSettings Settings = new TcpCommSettings();
		public readonly List<ConnectionState> States = new List<ConnectionState>();
		public readonly List<ConnectionErrorEventArgs> Errors = new List<ConnectionErrorEventArgs>();
		public readonly ManualResetEvent Ready = new ManualResetEvent(false);
		public readonly ManualResetEvent Connected = new ManualResetEvent(false);

		public Link(string user = "1", string password = "1234")
		{
			Settings.Address = "127.0.0.1";
			// Port 0 lets the system pick a free port, and the port that ListenTcp returns is the
			// one the connection dials.
			Settings.Port = Device.ListenTcp(IPAddress.Loopback, 0);
			Settings.UserName = user;
			Settings.Password = password;
			Connection.StateChanged += (s, e) =>
			{
				// The list is locked while it is added to, so a reader that also locks it never
				// sees it half-updated.
				lock (States)
					States.Add(e.Connection.State);
				if (e.Connection.State == ConnectionState.Connected)
					Connected.Set();
				// With SkipAuthentication set, reaching Connected already counts as ready;
				// otherwise Ready waits for the UserAuthenticated handler below.
				if (e.Connection.State == ConnectionState.Connected && Connection.SkipAuthentication)
					Ready.Set();
			};
			Connection.UserAuthenticated += (s, e) => Ready.Set();
			Connection.Error += (s, e) => { lock (Errors) Errors.Add(e); };
		}

		/// <summary>Connects and waits until actions can run (logged in, or connected without login).</summary>
		public bool Connect(int timeout = 12000)
		{
			// Both handles are reset first, so a signal left over from an earlier connection
			// cannot end this wait early.
			Ready.Reset();
			Connected.Reset();
			Connection.Connect(Settings);
			return Ready.WaitOne(timeout);
		}

		/// <summary>Queues the action and waits for its completion.</summary>
		public Action Run(Action action, int timeout = 15000)
		{
			ManualResetEvent done = new ManualResetEvent(false);
			// The handler is attached before AddAction, so a completion that happens at once is
			// not missed.
			action.Completed += a => done.Set();
			Connection.AddAction(action);
			Assert.True(done.WaitOne(timeout), action.Type + " did not complete");
			return action;
		}

		/// <summary>Runs the action and asserts it completed well.</summary>
		public Action Ok(Action action, int timeout = 15000)
		{
			Run(action, timeout);
			Assert.Equal(ActionState.CompletedOK, action.State);
			Assert.Equal(0, action.ErrorCode);
			return action;
		}

		public static bool WaitFor(Func<bool> condition, int timeout = 3000)
		{
			// Polls every 20 ms, so a timeout of 3000 allows at most 150 sleeps; the condition is
			// checked once more after the loop, so the result reflects its final state.
			for (int t = 0; t < timeout && !condition(); t += 20)
				Thread.Sleep(20);
			return condition();
		}

		public static int FreePort()
		{
			// Port 0 makes the system choose a free port, and stopping the listener releases it so
			// the caller can bind that port.
			TcpListener l = new TcpListener(IPAddress.Loopback, 0);
			l.Start();
			int port = ((IPEndPoint)l.LocalEndpoint).Port;
			l.Stop();
			return port;
		}

		public void Dispose()
		{
			Connection.Dispose();
			Device.Stop();
		}
	}
}
