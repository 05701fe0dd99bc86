/*
 * Runs SSDP discovery for the managed core and keeps what it finds in native memory. One lazily
 * created UPnPManager owns a UDP socket and a background receiver thread. Start opens the socket
 * and sends a search. On that thread, each response is handled by fetching the device description
 * over HTTP, writing a zeroed TVInfo record, adding it to both Known and the native pointer list,
 * and calling every registered discovered callback. Expire drops records whose max-age has passed,
 * calls the undiscovered callbacks, then frees them. Shared state is guarded by locking the
 * manager, and Handle and Expire call Notify outside that lock.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using AppCoreSpace;
using std;

/// <summary>The native half: the single UPnP manager and the storage behind std.IntPtrLinkedList.</summary>
internal static unsafe class NativeModule
{
    internal sealed class UPnPManager
    {
        /// <summary>
        /// The list starts zeroed, so it has no array, count 0 and capacity 0 until the first Add.
        /// </summary>
        internal readonly IntPtrLinkedList* List = (IntPtrLinkedList*)NativeMemory.AllocZeroed((nuint)sizeof(IntPtrLinkedList));
        /// <summary>
        /// Keyed by USN, this holds the record pointer and the UTC time after which Expire drops
        /// it; each record in Known is also in List.
        /// </summary>
        internal readonly Dictionary<string, (IntPtr Record, DateTime Expiry)> Known = new();
        /// <summary>
        /// These are unmanaged function pointers; Notify calls the Discovered or Undiscovered
        /// member of every pair with the record.
        /// </summary>
        internal readonly List<(IntPtr Discovered, IntPtr Undiscovered)> Callbacks = new();
        internal Socket Socket;
        internal Thread Thread;
    }

    /// <summary>
    /// Built on the first GetUPnPManagerInstance call; Lazy's default thread-safe mode builds it
    /// only once, and the teardown handler is registered at the same time.
    /// </summary>
    private static readonly Lazy<UPnPManager> manager = new(() =>
    {
        var m = new UPnPManager();
        ModuleSupport.ModuleUninitializer._ModuleUninitializer.AddHandler((sender, e) => Teardown(m));
        return m;
    });
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    internal static UPnPManager GetUPnPManagerInstance() => manager.Value;

    internal static void StartUPnPDiscovery(UPnPManager m)
    {
        lock (m)
        {
            // A second Start while a socket is open returns here, before the search is sent, so it
            // neither opens another socket nor searches again.
            if (m.Socket != null)
                return;
            // Binding to port 0 takes a free port, where answers to our searches arrive. The
            // one-second timeout wakes Receive often enough to run Expire and to notice Stop.
            var socket = m.Socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 1000 };
            socket.Bind(new IPEndPoint(IPAddress.Any, 0));
            // A background thread does not keep the process alive.
            m.Thread = new Thread(() => Receive(m, socket)) { IsBackground = true };
            m.Thread.Start();
        }
        // Sent outside the lock, since Refresh takes the lock itself.
        RefreshUPnPDiscovery(m);
    }

    internal static void RefreshUPnPDiscovery(UPnPManager m)
    {
        var endpoint = IPEndPoint.Parse(Environment.GetEnvironmentVariable("SSDP_ENDPOINT") ?? "239.255.255.250:1900");
        var search = $"M-SEARCH * HTTP/1.1\r\nHOST: {endpoint}\r\nMAN: \"ssdp:discover\"\r\nMX: 1\r\nST: upnp:rootdevice\r\n\r\n";
        // With no socket, before Start or after Stop, nothing is sent. Holding the lock keeps Stop
        // from swapping the socket out during the send.
        lock (m) m.Socket?.SendTo(Encoding.ASCII.GetBytes(search), endpoint);
    }

    internal static void StopUPnPDiscovery(UPnPManager m)
    {
        Socket socket;
        // Clearing m.Socket under the lock ends the Receive loop at its next check. Closing the
        // socket also unblocks a pending Receive, and Join then waits for the loop to finish.
        lock (m) (socket, m.Socket) = (m.Socket, null);
        socket?.Close();
        // Known and List are kept and no undiscovered callbacks are made; with the thread gone,
        // Expire does not run again until the next Start.
        m.Thread?.Join();
    }

    /// <summary>
    /// Runs from the module uninitializer: it frees every record and the array and forgets all
    /// USNs, without calling any callback.
    /// </summary>
    private static void Teardown(UPnPManager m)
    {
        StopUPnPDiscovery(m);
        lock (m)
        {
            for (uint i = 0; i < Count(m.List); i++)
                NativeMemory.Free((void*)Items(m.List)[i]);
            ResetStorage(m.List, true, 0u);
            m.Known.Clear();
        }
    }

    private static void Receive(UPnPManager m, Socket socket)
    {
        var buffer = new byte[8192];
        // The loop ends once m.Socket is no longer the socket this thread was started with.
        while (m.Socket == socket)
        {
            // A timeout, the closed socket or a response that can't be used: go on.
            try { Handle(m, Encoding.ASCII.GetString(buffer, 0, socket.Receive(buffer))); }
            catch (Exception) { }
            // Runs after every receive or timeout, so expiries are checked roughly once a second
            // while discovery runs.
            Expire(m);
        }
    }

    private static void Handle(UPnPManager m, string response)
    {
        string location = Header(response, "LOCATION"), usn = Header(response, "USN");
        if (location == null || usn == null)
            return;
        var maxAge = Regex.Match(response, @"max-age\s*=\s*(\d+)", RegexOptions.IgnoreCase);
        // With no max-age the expiry is 1800 seconds away; max-age=1 expires a TV one second after
        // its latest response.
        var expiry = DateTime.UtcNow.AddSeconds(maxAge.Success ? int.Parse(maxAge.Groups[1].Value) : 1800);
        // An already known USN only gets its expiry renewed: no fetch, no new record and no event.
        lock (m)
            if (m.Known.TryGetValue(usn, out var known))
            {
                m.Known[usn] = (known.Record, expiry);
                return;
            }
        // Between the two locks nothing else can add this USN, because Handle is called only from
        // the receiver thread; the HTTP fetch runs with the lock released.
        var uri = new Uri(location);
        // This blocks for up to the client's 5-second timeout. Malformed XML, or a description
        // with no element named device in any namespace, throws into Receive's catch, so nothing
        // is recorded.
        var device = XDocument.Parse(Http.GetStringAsync(uri).Result).Descendants().First(e => e.Name.LocalName == "device");
        var record = WriteRecord(uri, device);
        lock (m)
        {
            m.Known[usn] = (record, expiry);
            Add(m.List, record);
        }
        // Called after the record is in Known and List, so a callback that reads the device list
        // already sees it.
        Notify(m, record, true);
    }

    private static string Header(string response, string name)
    {
        var match = Regex.Match(response, "^" + name + @":[ \t]*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
        return match.Success ? match.Groups[1].Value : null;
    }

    /// <summary>Fills a zeroed TVInfo at the offsets AppCoreHelpers.TVInfoToDeviceInfo reads.</summary>
    private static IntPtr WriteRecord(Uri location, XElement device)
    {
        // Only direct children of device are read. A missing element gives an empty string, and a
        // missing or non-numeric number gives 0.
        string Text(string name) => device.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        int Number(string name) => int.TryParse(Text(name), out var n) ? n : 0;

        var tv = (byte*)NativeMemory.AllocZeroed((nuint)sizeof(TVInfo));
        // Strings go in 128-byte slots at 0, 128, 256, 384 and 512: name, model, the location's
        // host, MAC and UPnP device type.
        PutString(tv, 0, 128, Text("friendlyName"));
        PutString(tv, 128, 128, Text("modelName"));
        PutString(tv, 256, 128, location.Host);
        PutString(tv, 384, 128, Text("MAC"));
        PutString(tv, 512, 128, Text("deviceType"));
        *(int*)(tv + 640) = location.Port;
        *(int*)(tv + 644) = Number("Type");
        // Only the low byte is kept: TTX 1 stores 1, TTX 256 stores 0.
        tv[648] = (byte)Number("TTX");
        tv[649] = (byte)Number("MHP");
        *(int*)(tv + 652) = Number("SupportFunction");
        *(int*)(tv + 656) = Number("ModelYear");
        *(int*)(tv + 660) = Number("DeviceType");
        // The 6-byte slot keeps at most 5 bytes, so "AB12" fits whole.
        PutString(tv, 664, 6, Text("BluetoothMAC"));
        return (IntPtr)tv;
    }

    private static void PutString(byte* tv, int offset, int size, string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // At most size - 1 bytes are copied, and the rest stays zero from AllocZeroed, so each
        // slot ends in a zero; a 200-byte name keeps its first 127 bytes.
        Marshal.Copy(bytes, 0, (IntPtr)(tv + offset), Math.Min(bytes.Length, size - 1));
    }

    private static void Expire(UPnPManager m)
    {
        // Expired records are collected under the lock but notified and freed after it.
        var gone = new List<IntPtr>();
        lock (m)
        {
            // ToList snapshots the matches so Known can be changed inside the loop.
            foreach (var (usn, (record, _)) in m.Known.Where(k => k.Value.Expiry < DateTime.UtcNow).ToList())
            {
                m.Known.Remove(usn);
                Remove(m.List, record);
                gone.Add(record);
            }
        }
        foreach (var record in gone)
        {
            Notify(m, record, false);
            // A record is freed only after every undiscovered callback returns, so callbacks may
            // read it but must not keep the pointer.
            NativeMemory.Free((void*)record);
        }
    }

    private static void Notify(UPnPManager m, IntPtr record, bool discovered)
    {
        IntPtr[] callbacks;
        // This is a snapshot, so callbacks added or removed during a notification take effect from
        // the next one.
        lock (m) callbacks = m.Callbacks.Select(c => discovered ? c.Discovered : c.Undiscovered).ToArray();
        foreach (var callback in callbacks)
            ((delegate* unmanaged<TVInfo*, void>)callback)((TVInfo*)record);
    }

    // The element array at 0, the count at 16, the capacity at 20; with no capacity, no array.
    internal static ref IntPtr* Items(IntPtrLinkedList* list) => ref *(IntPtr**)list;
    internal static ref uint Count(IntPtrLinkedList* list) => ref *(uint*)((byte*)list + 16);
    private static ref uint Capacity(IntPtrLinkedList* list) => ref *(uint*)((byte*)list + 20);

    /// <summary>
    /// Without release, this only lowers Count to newSize, never raises it: count 5 with newSize 2
    /// gives 2, and count 1 with newSize 4 stays 1. With release, the array is freed if one exists
    /// and the list returns to its zeroed state.
    /// </summary>
    internal static void ResetStorage(IntPtrLinkedList* list, bool release, uint newSize)
    {
        Count(list) = Math.Min(Count(list), newSize);
        if (release)
        {
            if (Capacity(list) != 0)
                NativeMemory.Free(Items(list));
            Items(list) = null;
            Count(list) = Capacity(list) = 0;
        }
    }

    internal static void AssignRange(IntPtrLinkedList* destination, IntPtrLinkedList* source, uint offset, uint count)
    {
        // This counts the elements actually available from offset, capped at count: source count
        // 10, offset 8 and count 5 copy 2; an offset at or past the end copies none.
        uint n = Count(source) > offset ? Math.Min(Count(source) - offset, count) : 0;
        Grow(destination, n);
        // The destination's elements are overwritten from its start and its count becomes n; its
        // capacity is never lowered.
        Buffer.MemoryCopy(Items(source) + offset, Items(destination), (long)n * sizeof(IntPtr), (long)n * sizeof(IntPtr));
        Count(destination) = n;
    }

    private static void Add(IntPtrLinkedList* list, IntPtr element)
    {
        // Capacity grows to exactly count + 1, so each Add beyond capacity reallocates the array.
        Grow(list, Count(list) + 1);
        Items(list)[Count(list)++] = element;
    }

    private static void Remove(IntPtrLinkedList* list, IntPtr element)
    {
        // Callers pass an element that is in the list: Expire removes only records it found in
        // Known, and each of those was added to List.
        uint i = 0;
        while (Items(list)[i] != element)
            i++;
        // Later elements shift down one place and keep their order: removing b from a, b, c leaves
        // a, c with count 2.
        for (Count(list)--; i < Count(list); i++)
            Items(list)[i] = Items(list)[i + 1];
    }

    private static void Grow(IntPtrLinkedList* list, uint size)
    {
        // Capacity 0 means there is no array yet, so the first growth uses Alloc. Later growths
        // use Realloc, which keeps the existing elements.
        if (size <= Capacity(list))
            return;
        nuint bytes = size * (nuint)sizeof(IntPtr);
        Items(list) = (IntPtr*)(Capacity(list) == 0 ? NativeMemory.Alloc(bytes) : NativeMemory.Realloc(Items(list), bytes));
        Capacity(list) = size;
    }
}
