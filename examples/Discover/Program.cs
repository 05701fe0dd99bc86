// Discovers TVs with AppCore; the argument, if any, is the seconds to wait after each search.
using AppCoreSpace;

int seconds = args.Length > 0 ? int.Parse(args[0]) : 3;
var core = new AppCore();
core.UPnPDeviceDiscovered += e => Console.WriteLine($"discovered: {Describe(e.Device)}");
core.UPnPDeviceUndiscovered += e => Console.WriteLine($"undiscovered: {Describe(e.Device)}");
core.StartUPnPDeviceDiscovery();
Thread.Sleep(seconds * 1000);
core.RefreshUPnPDiscovery();
Thread.Sleep(seconds * 1000);
foreach (var device in core.GetDeviceList())
    Console.WriteLine($"in the list: {Describe(device)}");
core.StopUPnPDeviceDiscovery();
core.Dispose();

static string Describe(DeviceInfo d) => $"{d.Name} ({d.ModelName}) at {d.IP}:{d.Port}";
