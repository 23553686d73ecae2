/*
 * Each test builds a Link from a stored user name and password, hooks Connection events before
 * Connect, then checks the connection's login state against the sessions and security log recorded
 * on the device side. Handlers that add to lists take a lock, because the test thread reads those
 * lists while polling with Link.WaitFor.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Evrivik.Protocols;
using Xunit;

namespace EvrivikProtocols.Tests
{
	/// <summary>Login (control 16 answered 17 or 18), CredentialsNeeded, AccessRight, Logout, DoNotUseAuthorization.</summary>
	public class AuthenticationTests
	{
		[Fact]
		public void AKnownUserLogsInWithTheDevicesAccessRight()
		{
			// User 2 has less than Full, layer 4's right before a login.
			string user = "2";
			// The right is compared as a whole, so any extra or missing flag beyond Read and Force
			// fails the test.
			AccessRight right = AccessRight.Read | AccessRight.Force;
			using (Link link = new Link(user, "2222"))
			{
				List<string> authenticated = new List<string>();
				link.Connection.UserAuthenticated += (s, e) => { lock (authenticated) authenticated.Add(e.UserName); };
				Assert.True(link.Connect());
				Assert.True(Link.WaitFor(() => authenticated.Count > 0));
				Assert.True(link.Connection.IsAuthenticated);
				Assert.Equal(right, link.Connection.AccessRight);
				Assert.Equal(new[] { user }, authenticated.ToArray());
				Assert.Equal(user, link.Device.Sessions[0].User);
			}
		}

		[Fact]
		public void AWrongPasswordIsRetriedThenTheCallerIsAskedAndItsCredentialsLogIn()
		{
			using (Link link = new Link("1", "9999"))
			{
				int asked = 0;
				link.Connection.CredentialsNeeded += (s, e) =>
				{
					asked++;
					Assert.Same(link.Connection, e.Connection);
					e.UserName = "1";
					e.Password = "1234";
				};
				// With password 9999 the stored credentials are refused twice before
				// CredentialsNeeded is raised once. The handler's user 1 with 1234 then logs in,
				// giving two refusals and one login in the security log.
				Assert.True(link.Connect());
				Assert.Equal(1, asked);
				Assert.True(link.Connection.IsAuthenticated);
				Assert.Equal(new[] { "login refused, user 1", "login refused, user 1", "login user 1" }, link.Device.SecurityLog.Select(e => e.Value));
				// The credentials that logged in are kept in the settings, which were not edited since Connect.
				Assert.Equal("1234", link.Settings.Password);
				link.Ok(link.Connection.CreateGetDataAction(false, 103));
			}
		}

		[Fact]
		public void WithoutStoredCredentialsTheCallerIsAskedBeforeTheFirstLogin()
		{
			// With nothing stored, the caller is asked first, so the only security log entry is
			// the login made with the handler's user 2.
			using (Link link = new Link(null, null))
			{
				int asked = 0;
				// Settings edited after Connect keep the edit: the login's credentials are not written over them.
				link.Connection.CredentialsNeeded += (s, e) => { asked++; e.UserName = "2"; e.Password = "2222"; link.Settings.Name = "edited"; };
				Assert.True(link.Connect());
				Assert.Equal(1, asked);
				Assert.Equal(new[] { "login user 2" }, link.Device.SecurityLog.Select(e => e.Value));
				Assert.Equal("2", link.Connection.UserName);
				Assert.True(Link.WaitFor(() => link.Connection.IsAuthenticated));
				Assert.Null(link.Settings.UserName);
			}
		}

		[Fact]
		public void CancelledCredentialsLeaveTheLinkUnauthenticatedAndActionsWaiting()
		{
			using (Link link = new Link("7", "0000"))
			{
				ManualResetEvent asked = new ManualResetEvent(false);
				link.Connection.CredentialsNeeded += (s, e) => { e.Cancel = true; asked.Set(); };
				// Cancelling makes Connect with the 1000 limit return false. An action added
				// afterwards is still Waiting a second later, and the device session holds no
				// user.
				Assert.False(link.Connect(1000));
				Assert.True(asked.WaitOne(3000));
				Assert.False(link.Connection.IsAuthenticated);
				Evrivik.Protocols.Action action = link.Connection.CreateGetDataAction(false, 103);
				link.Connection.AddAction(action);
				Thread.Sleep(1000);
				Assert.Equal(ActionState.Waiting, action.State);
				Assert.Null(link.Device.Sessions[0].User);
			}
		}

		[Fact]
		public void LogoutEndsTheLinkAndTheNextConnectLogsInAgain()
		{
			using (Link link = new Link())
			{
				Assert.True(link.Connect());
				link.Connection.Logout();
				// Disconnected is expected as soon as Logout returns, so no wait is used here; the
				// device's session closing is polled for instead.
				Assert.Equal(ConnectionState.Disconnected, link.Connection.State);
				Assert.True(Link.WaitFor(() => !link.Device.Sessions[0].IsOpen));

				Assert.True(link.Connect());
				// The second Connect opens a second device session, and this check expects a login
				// on it as user 1, the user a Link built without arguments logs in with.
				Assert.True(Link.WaitFor(() => link.Device.Sessions[1].User == "1"), "no login on the new link");
				link.Ok(link.Connection.CreateGetDataAction(false, 103));
			}
		}

		[Fact]
		public void DoNotUseAuthorizationSkipsTheLogin()
		{
			using (Link link = new Link(null, null))
			{
				link.Settings.DoNotUseAuthorization = true;
				List<PacketL4> sent = new List<PacketL4>();
				bool asked = false;
				link.Connection.PacketL4Sent += (s, p) => { lock (sent) sent.Add(p); };
				link.Connection.CredentialsNeeded += (s, e) => asked = true;
				Assert.True(link.Connect());
				Assert.True(link.Connection.SkipAuthentication);
				Assert.Equal(1000u, link.Ok(link.Connection.CreateGetDataAction(false, 103)).ReceivedData[0].CounterValue);
				Assert.False(asked);
				// With DoNotUseAuthorization set before Connect, the first layer-4 packet sent is
				// the reinit control and no authorization packet follows. The handler is never
				// asked, yet data is still read.
				Assert.Equal(PacketL4.CTR_Reinit, sent[0].Control);
				Assert.DoesNotContain(sent, p => p.Control == PacketL4.CTR_Authorization);
				Assert.Null(link.Device.Sessions[0].User);
			}
		}
	}
}
