using System.Collections.Concurrent;
using System.Net;
using System.Reflection;
using AppCoreSpace;
using Xunit;

/// <summary>One class, as the UPnP manager is single; events are kept by "+IP" and "-IP".</summary>
public class AppCoreTests
{
    /// <summary>
    /// Port 0 takes a free UDP port, which Stub.Endpoint then reports.
    /// </summary>
    private static readonly TvStub Stub = new("127.0.0.1:0");
    private static readonly string Tv1 = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tv1.xml"));
    private static readonly string Tv2 = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "tv2.xml"));
    private static readonly ConcurrentDictionary<string, DeviceInfo> EveryInstance = new();

    static AppCoreTests()
    {
        // This must happen before any search, because RefreshUPnPDiscovery reads the variable on
        // every call; a static constructor runs before the class is first used.
        Environment.SetEnvironmentVariable("SSDP_ENDPOINT", Stub.Endpoint);
        AppCoreBase.UPnPDeviceDiscovered += e => EveryInstance["+" + e.Device.IP] = e.Device;
        AppCoreBase.UPnPDeviceUndiscovered += e => EveryInstance["-" + e.Device.IP] = e.Device;
    }

    private sealed class Watcher : IDisposable
    {
        public readonly AppCore Core = new();
        public readonly ConcurrentDictionary<string, DeviceInfo> Events = new();

        public Watcher(IPEndPoint tv = null)
        {
            Core.UPnPDeviceDiscovered += e => Events["+" + e.Device.IP] = e.Device;
            Core.UPnPDeviceUndiscovered += e => Events["-" + e.Device.IP] = e.Device;
            if (tv == null)
                return;
            Core.StartUPnPDeviceDiscovery();
            // Fails the constructor, and so the test, if the TV is not discovered within 5
            // seconds.
            Assert.True(Heard("+" + tv.Address));
        }

        /// <summary>
        /// SpinUntil returns false on timeout, so tests can assert either outcome.
        /// </summary>
        public bool Heard(string key, int milliseconds = 5000) => SpinWait.SpinUntil(() => Events.ContainsKey(key), milliseconds);

        public void Dispose() => Core.Dispose();
    }

    [Fact]
    public void DiscoversEachTvWithEveryFieldThroughBothEventsAndTheList()
    {
        IPEndPoint at1 = Stub.AddTv(Tv1), at2 = Stub.AddTv(Tv2);
        using var watcher = new Watcher(at1);
        // The static event follows the instance's; TVs come in the order they were added.
        Assert.True(SpinWait.SpinUntil(() => EveryInstance.ContainsKey("+" + at2.Address), 5000));
        DeviceInfo tv1 = watcher.Events["+" + at1.Address], tv2 = watcher.Events["+" + at2.Address];
        Assert.Equal(("Living Room TV", "LR-55", "00:11:22:33:44:55", "urn:schemas-upnp-org:device:MediaRenderer:1", at1.Port),
            (tv1.Name, tv1.ModelName, tv1.MAC, tv1.UPnPType, tv1.Port));
        Assert.Equal((1, true, false, 3, 2024, 2, "AB12"),
            (tv1.Type, tv1.TTX, tv1.MHP, tv1.SupportFunction, tv1.ModelYear, tv1.DeviceType, tv1.BluetoothMAC));
        // The empty strings, 0 and false are what WriteRecord gives for elements missing from the
        // second description.
        Assert.Equal(("Bedroom TV", "", at2.Port, 0, false, 0, ""), (tv2.Name, tv2.MAC, tv2.Port, tv2.Type, tv2.TTX, tv2.ModelYear, tv2.BluetoothMAC));
        Assert.Equal(new[] { tv1, tv2 }, new[] { EveryInstance["+" + tv1.IP], EveryInstance["+" + tv2.IP] });
        // Subset takes the superset first, so both TVs must be in the list, which may also hold
        // TVs from other tests.
        Assert.Subset(((IAppCore)watcher.Core).GetDeviceList().ToHashSet(), new HashSet<DeviceInfo> { tv1, tv2 });
    }

    [Fact]
    public void RefreshFindsATvThatAppearedSinceTheLastSearch()
    {
        using var watcher = new Watcher(Stub.AddTv(Tv1));
        var late = Stub.AddTv(Tv2);
        watcher.Core.RefreshUPnPDiscovery();
        Assert.True(watcher.Heard("+" + late.Address));
    }

    [Fact]
    public void ATvSilentPastItsMaxAgeIsUndiscoveredAndLeavesTheList()
    {
        // maxAge 1 sets an expiry one second after each response. Once removed, the TV stops
        // answering, and the next Expire, about a second later, undiscovers it.
        var tv = Stub.AddTv(Tv1, maxAge: 1);
        using var watcher = new Watcher(tv);
        Stub.RemoveTv(tv);
        Assert.True(SpinWait.SpinUntil(() => EveryInstance.ContainsKey("-" + tv.Address), 5000));
        // The record is still readable in the undiscovered handler, because Expire frees it only
        // afterwards.
        Assert.Equal("Living Room TV", watcher.Events["-" + tv.Address].Name);
        Assert.DoesNotContain(watcher.Core.GetDeviceList(), d => d.IP == tv.Address.ToString());
    }

    [Fact]
    public void StopEndsTheSearchButKeepsTheKnownTvs()
    {
        var known = Stub.AddTv(Tv1);
        using var watcher = new Watcher(known);
        watcher.Core.StopUPnPDeviceDiscovery();
        var late = Stub.AddTv(Tv2);
        // With the socket gone this sends nothing, so the late TV stays unheard for the 500 ms
        // waited, and Stop leaves the known TV in the list.
        watcher.Core.RefreshUPnPDiscovery();
        Assert.False(watcher.Heard("+" + late.Address, 500));
        Assert.Contains(watcher.Core.GetDeviceList(), d => d.IP == known.Address.ToString());
    }

    [Fact]
    public void ADisposedInstanceGetsNoMoreCallbacks()
    {
        var disposed = new Watcher();
        disposed.Dispose();
        using var watcher = new Watcher(Stub.AddTv(Tv1));
        // The disposed core's handlers got nothing, even though another core discovered a TV.
        Assert.Empty(disposed.Events);
    }

    [Fact]
    public void ProcessExitTeardownForgetsEveryTv()
    {
        using var watcher = new Watcher(Stub.AddTv(Tv1));
        var type = typeof(AppCore).Assembly.GetType("ModuleSupport.ModuleUninitializer");
        // Invokes the uninitializer's private unload method by reflection, as at process exit; the
        // test then expects the list that Teardown empties.
        type.GetMethod("SingletonDomainUnload", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(type.GetField("_ModuleUninitializer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null), new object[] { null, EventArgs.Empty });
        Assert.Empty(watcher.Core.GetDeviceList());
    }

    [Fact]
    public void HarmlessMistakesAreSkipped()
    {
        // The stand-in answers in the order the TVs were added: the bad ones first.
        var broken = Stub.AddTv("<root><device>");
        // The broken description throws when parsed, and this TV's answers carry no LOCATION, so
        // Handle records neither.
        Stub.AddTv(Tv2, withLocation: false);
        var good = Stub.AddTv(Tv1);
        using var watcher = new Watcher();
        // Before Start, Refresh and Stop do nothing.
        watcher.Core.RefreshUPnPDiscovery();
        Assert.False(watcher.Heard("+" + good.Address, 500));
        watcher.Core.StopUPnPDeviceDiscovery();
        watcher.Core.StartUPnPDeviceDiscovery();
        Assert.True(watcher.Heard("+" + good.Address));
        // Neither the broken TV nor any record with an empty host may appear in the list.
        Assert.DoesNotContain(watcher.Core.GetDeviceList(), d => d.IP == broken.Address.ToString() || d.IP == "");
    }
}
