using System.Net;
using System.Net.Sockets;
using NLog;
using SolvaRia.Utils.Utils;
using TrackingServer;

namespace SolvaRia.Tests;

/// <summary>
/// Starts the tracking stand-in of stubs/ and, as a program does once, InitTracking against it.
/// What the Track methods return before that is kept for the test that asks.
/// </summary>
public sealed class TrackingFixture : IAsyncLifetime
{
    public TrackingStandIn StandIn { get; private set; } = null!;
    public string[] ReturnedBeforeInit { get; private set; } = [];

    public async Task InitializeAsync()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        StandIn = new TrackingStandIn(port, "testkey", Environment.GetEnvironmentVariable("TRACKING_STANDIN_CERT")!,
                                      Environment.GetEnvironmentVariable("TRACKING_STANDIN_CERT_KEY")!);
        await StandIn.StartAsync();

        ReturnedBeforeInit = [Tracking.TrackError(new Exception("early")), Tracking.TrackError(new Exception("early"), "Tag", 1),
                              Tracking.TrackEvent("Early"), Tracking.TrackEvent("Early", "Tag", 1), Tracking.TrackMetrics("Early", 1)];

        Tracking.InitTracking(new TrackingContext
                              {
                                  TrackingHostDnsName = $"localhost:{port}",
                                  ApiKey = "testkey",
                                  ProjectId = "42",
                                  AppVersion = "1.2.3",
                                  IntegrateNLog = true,
                                  MinimumBreadcrumbLevel = LogLevel.Info.Ordinal,
                                  MinimumEventLevel = LogLevel.Error.Ordinal
                              });
    }

    public async Task<ReceivedEvent> ArrivedAsync(Func<ReceivedEvent, bool> match)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            var arrived = StandIn.Events.FirstOrDefault(match);
            if (arrived != null)
            {
                return arrived;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The event did not arrive at the tracking stand-in.");
    }

    public async Task DisposeAsync() => await StandIn.DisposeAsync();
}

public class TrackingTests(TrackingFixture fixture) : IClassFixture<TrackingFixture>
{
    [Fact]
    public void TrackCallsBeforeInitTrackingReturnEmptyStrings()
    {
        Assert.All(fixture.ReturnedBeforeInit, Assert.Empty);
    }

    [Fact]
    public async Task TrackErrorArrivesWithItsTagAndTheScopeOfInitTracking()
    {
        var eventId = Tracking.TrackError(new InvalidOperationException("export failed"), "Job", "export");

        var arrived = await fixture.ArrivedAsync(received => received.EventId == eventId);

        Assert.Equal("System.InvalidOperationException: export failed", arrived.Exception);
        Assert.Equal(("export", "x64", "False"), (arrived.Tags["Job"], arrived.Tags["CPU"], arrived.Tags["TerminalServer"]));
        Assert.True(Guid.TryParse(arrived.Tags["SessionId"], out _));
        Assert.Equal((Tracking.AnonymizedUserId, "1.2.3"), (arrived.UserId, arrived.Release));
    }

    [Fact]
    public async Task TrackMetricsArrivesAsMetricsMessageWithOneTag()
    {
        var eventId = Tracking.TrackMetrics("Export", 3);

        var arrived = await fixture.ArrivedAsync(received => received.EventId == eventId);

        Assert.Equal("Metrics", arrived.Message);
        Assert.Equal("3", arrived.Tags["Export"]);
        Assert.False(arrived.Tags.ContainsKey("SessionId"));
    }

    [Fact]
    public async Task NLogErrorArrivesAsAnEvent()
    {
        var text = "NLog error " + Guid.NewGuid();

        LogManager.GetLogger("SolvaRia.Tests.TrackingTests").Error(text);

        await fixture.ArrivedAsync(received => received.Message == text);
    }

    [Fact]
    public void AnonymizedUserIdIsTheSha512OfUserAtMachineDotDomain()
    {
        // printf '%s' 'user@machine.domain' | sha512sum
        Assert.Equal("b60cc8207a9930dde3dc43f32eca048c48dd6d7825aba11545475dc6f5f1c3173316dc6f2eb0ba8da783542f878deeb04c936317d692134f88d79410e559c59f",
                     Tracking.CalculateAnonymizedUserId("user", "machine", "domain"));
    }
}
