using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MECM_Tools_V4_Plugin.Common;
using Xunit;

namespace MECM_Tools_V4_Plugin.Tests;

public class ConnectionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets an empty sites folder of its
    /// own.
    /// </summary>
    private readonly string sites = Directory.CreateTempSubdirectory().FullName;
    private readonly StringWriter console = new StringWriter();
    private readonly TextWriter originalConsole = Console.Out;

    public ConnectionTests()
    {
        Environment.SetEnvironmentVariable("MECM_STUB_SITES", sites);
        Console.SetOut(console);
    }

    public void Dispose()
    {
        // Restoring the console and clearing the variable keep one test's setup from reaching the
        // next.
        Console.SetOut(originalConsole);
        Environment.SetEnvironmentVariable("MECM_STUB_SITES", null);
        Directory.Delete(sites, true);
    }

    // The connection is made on a background thread, which raises the notification when done.
    private string Connect(string server)
    {
        MECM_Tools_Class.MECMServer = server;
        MECM_Tools_Class.MECM_Connect_Background();
        var watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(10))
        {
            // The console's synchronized writer takes this same lock while writing, so the buffer
            // isn't read in the middle of a write from the worker thread.
            lock (Console.Out)
            {
                // Both the success and the failure message name the server, so either one ends the
                // wait.
                if (console.ToString().Contains(server))
                {
                    return console.ToString();
                }
            }
            Thread.Sleep(20);
        }
        throw new TimeoutException($"No notification for {server}.");
    }

    [Fact]
    public void ConnectingToASiteOpensAConnectionAndDisconnectClosesIt()
    {
        File.WriteAllText(Path.Combine(sites, "site01.json"), """{"SMS_Collection": [{"Name": "All Staff", "CollectionType": 1}]}""");

        Assert.Contains("Connected to site01.", Connect("site01"));
        Assert.True(MECM_Tools_Class.isMECM_Connected());
        Assert.Equal("All Staff", Assert.Single(MECM_Tools_Class.MECMConnection.QueryProcessor.ExecuteQuery("SELECT * FROM SMS_Collection")).PropertyList["Name"]);

        MECM_Tools_Class.MECM_Disconnect();
        Assert.False(MECM_Tools_Class.isMECM_Connected());
        Assert.Contains("Disconnected", console.ToString());
    }

    [Fact]
    public void AnUnknownServerLeavesNoConnectionAndSaysWhy()
    {
        File.WriteAllText(Path.Combine(sites, "site01.json"), "{}");
        // Connecting first shows that a failed attempt clears a connection that was already open.
        Connect("site01");

        string output = Connect("nowhere");

        Assert.False(MECM_Tools_Class.isMECM_Connected());
        Assert.Contains("Could not connect to nowhere: No site server answered at 'nowhere'.", output);
    }
}
