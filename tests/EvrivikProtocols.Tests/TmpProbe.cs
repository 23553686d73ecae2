using System; using System.Linq; using Xunit; using Xunit.Abstractions;
namespace EvrivikProtocols.Tests {
public class TmpProbe { 
  private readonly ITestOutputHelper o; public TmpProbe(ITestOutputHelper o) { this.o = o; }
  [Fact] public void Probe() { int bad = 0; for (int i = 0; i < 40; i++) using (Link l = new Link()) {
    var t = DateTime.Now; bool ok = l.Connect();
    if (!ok) { bad++; o.WriteLine("fail " + i + " after " + (DateTime.Now - t).TotalMilliseconds + " states " + string.Join(",", l.States) + " errors " + string.Join(";", l.Errors.Select(e => e.Message ?? (e.Exception == null ? "" : e.Exception.Message))) + " auth " + l.Connection.IsAuthenticated + " sessions " + l.Device.Sessions.Count); }
  } Assert.Equal(0, bad); } } }
