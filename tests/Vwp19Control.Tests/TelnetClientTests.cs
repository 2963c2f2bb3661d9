using System.Net;
using System.Net.Sockets;

namespace Vwp19Control.Tests;

/// <summary>The branches of the command line that the stand-in unit does not give, each against a
/// small listener of the test's own.</summary>
public class TelnetClientTests
{
    public static CommandResult Run(TelnetClient client, string command)
    {
        var done = new TaskCompletionSource<CommandResult>();
        client.Enqueue(command, (result, _) => done.SetResult(result));
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), command + " finished");
        return done.Task.Result;
    }

    static (TelnetClient, Socket) Connected()
    {
        // Port 0 lets the system pick a free port. The listener is stopped once its one client is
        // accepted, and the accepted socket stays open.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TelnetClient();
        client.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, 4000);
        Socket device = listener.AcceptSocket();
        listener.Stop();
        return (client, device);
    }

    [Fact]
    public void WithNoConnectionACommandIsNotSent()
    {
        using var client = new TelnetClient();
        Assert.Equal(CommandResult.NotConnected, Run(client, Api.SetVideoSource(1)));
    }

    [Fact]
    public void ADeviceThatNeverAnswersTimesOut()
    {
        // The device socket never reads or replies, so the result must be Timeout within Run's 30
        // s.
        var (client, device) = Connected();
        using (client)
        using (device)
            Assert.Equal(CommandResult.Timeout, Run(client, Api.SetVideoSource(1)));
    }

    [Fact]
    public void AnOptionOfferIsRefused()
    {
        var (client, device) = Connected();
        using (client)
        using (device)
        {
            // IAC DO for option 24 (terminal type). The client must refuse with IAC WONT for the
            // same option.
            device.Send(new byte[] { 255, 253, 24 });
            var reply = new byte[3];
            device.ReceiveTimeout = 5000;
            Assert.Equal(3, device.Receive(reply));
            Assert.Equal(new byte[] { 255, 252, 24 }, reply);
        }
    }

    [Fact]
    public async Task TheDeviceClosingTheConnectionIsReported()
    {
        var (client, device) = Connected();
        var changed = new TaskCompletionSource<bool>();
        client.ConnectionChanged += (on, _) => changed.TrySetResult(on);
        using (client)
        {
            // Closing the device's end must raise ConnectionChanged with false and clear
            // IsConnected.
            device.Close();
            Assert.False(await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(client.IsConnected);
        }
    }
}
