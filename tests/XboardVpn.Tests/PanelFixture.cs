/*
 * Starts xboard-panel on port 18080 once per test class, waits until the port accepts a
 * connection, and kills the process when the class ends.
 */
using System.Diagnostics;
using System.Net.Sockets;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace XboardVpn.Tests;

/// Runs the panel stand-in for a test class.
public sealed class PanelFixture : IDisposable
{
    public const string Url = "http://127.0.0.1:18080";

    private readonly Process _panel = Process.Start(Path.Combine(AppContext.BaseDirectory, "xboard-panel"), "--urls " + Url)!;

    public PanelFixture()
    {
        // After 100 failed tries, 100 ms apart, construction ends anyway.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", 18080);
                return;
            }
            catch (SocketException) { Thread.Sleep(100); }
        }
    }

    public void Dispose()
    {
        _panel.Kill();
        _panel.WaitForExit();
    }
}
