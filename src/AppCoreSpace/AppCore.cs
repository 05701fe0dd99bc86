/*
 * Bridges a process-wide native UPnP manager to managed callers. Each AppCore instance registers
 * its own pair of native-callable function pointers with the shared manager. When the manager
 * reports a device appearing or disappearing, the matching delegate converts the native TVInfo
 * record into a DeviceInfo and raises the corresponding event. GetDeviceList snapshots the
 * manager's list under the manager's lock. Disposal or finalization stops discovery on the shared
 * manager and removes this instance's pointer pair.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using std;

namespace AppCoreSpace
{
    public struct AppCoreInfo
    {
        public string ClientUUID;
        public string ClientName;
        public string ClientVersion;
        public string ClientArea;
    }

    /// <summary>
    /// Each ByValTStr string is marshalled as an inline buffer of SizeConst characters including
    /// the terminator, so longer values are cut to fit. The U1 bools take one byte each.
    /// </summary>
    public struct DeviceInfo
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string ModelName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string IP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string MAC;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string UPnPType;
        public int Port;
        public int Type;
        [MarshalAs(UnmanagedType.U1)]
        public bool TTX;
        [MarshalAs(UnmanagedType.U1)]
        public bool MHP;
        public int SupportFunction;
        public int ModelYear;
        public int DeviceType;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 6)]
        public string BluetoothMAC;
    }

    public interface IAppCore
    {
        void StartUPnPDeviceDiscovery();
        void StopUPnPDeviceDiscovery();
        List<DeviceInfo> GetDeviceList();
    }

    public partial class AppCore : AppCoreBase, IAppCore, IDisposable
    {
        /// <summary>
        /// The delegate fields must be set before Callbacks is read, since it takes their function
        /// pointers. The fields also keep the delegates reachable while native code holds those
        /// pointers.
        /// </summary>
        public unsafe AppCore()
        {
            uPnPDiscoveredEventDelegate = UPnPDiscovered;
            uPnPUndiscoveredEventDelegate = UPnPUndiscovered;
            var manager = NativeModule.GetUPnPManagerInstance();
            // Locking on the manager serializes this registration with GetDeviceList and
            // FinalizeNative.
            lock (manager) manager.Callbacks.Add(Callbacks);
        }

        // The manager calls back through these function pointers.
        private (IntPtr Discovered, IntPtr Undiscovered) Callbacks =>
            (Marshal.GetFunctionPointerForDelegate(uPnPDiscoveredEventDelegate), Marshal.GetFunctionPointerForDelegate(uPnPUndiscoveredEventDelegate));

        ~AppCore()
        {
            Dispose(false);
        }

        public delegate void DiscoveryEventHandler(DiscoveryEventArgs e);

        /// <summary>
        /// Matches the native callback signature and receives a raw TVInfo record pointer from the
        /// manager.
        /// </summary>
        private unsafe delegate void UPnPDiscoveryEventDelegate(TVInfo* info);
        private UPnPDiscoveryEventDelegate uPnPDiscoveredEventDelegate;
        private UPnPDiscoveryEventDelegate uPnPUndiscoveredEventDelegate;

        public static ValueType appCoreInfo;

        public event DiscoveryEventHandler UPnPDeviceDiscovered;
        public event DiscoveryEventHandler UPnPDeviceUndiscovered;

        /// <summary>
        /// Runs when native code calls through the registered pointer. It converts the record
        /// first, then notifies this instance's subscribers and AppCoreBase.
        /// </summary>
        private unsafe void UPnPDiscovered(TVInfo* info)
        {
            DiscoveryEventArgs e = new DiscoveryEventArgs(AppCoreHelpers.TVInfoToDeviceInfo(info));

            // Copying the event to a local prevents an unsubscribe between the null check and the
            // call from causing a null invocation.
            var ev = UPnPDeviceDiscovered;
            if (ev != null)
                ev(e);
            AppCoreBase.raise_UPnPDeviceDiscovered(e);
        }

        private unsafe void UPnPUndiscovered(TVInfo* info)
        {
            DiscoveryEventArgs e = new DiscoveryEventArgs(AppCoreHelpers.TVInfoToDeviceInfo(info));

            var ev = UPnPDeviceUndiscovered;
            if (ev != null)
                ev(e);
            AppCoreBase.raise_UPnPDeviceUndiscovered(e);
        }

        /// <summary>
        /// Acts on the shared manager, so it affects every AppCore instance, not just this one.
        /// </summary>
        public override void StartUPnPDeviceDiscovery()
        {
            NativeModule.StartUPnPDiscovery(NativeModule.GetUPnPManagerInstance());
        }

        public override void StopUPnPDeviceDiscovery()
        {
            NativeModule.StopUPnPDiscovery(NativeModule.GetUPnPManagerInstance());
        }

        // The copy is taken and read under the manager's lock, so expiry frees no record meanwhile.
        public override unsafe List<DeviceInfo> GetDeviceList()
        {
            var manager = NativeModule.GetUPnPManagerInstance();
            var devices = new List<DeviceInfo>();
            IntPtrLinkedList copy;
            lock (manager)
            {
                IntPtrLinkedList.CopyConstruct(&copy, manager.List);
                // Count is re-read on each pass, and every record is converted while the lock is
                // still held.
                for (uint i = 0; i < NativeModule.Count(&copy); i++)
                    devices.Add(AppCoreHelpers.TVInfoToDeviceInfo((TVInfo*)NativeModule.Items(&copy)[i]));
            }
            // The copy is destroyed after the lock is released. The DeviceInfo values have already
            // been built by then.
            IntPtrLinkedList.Destroy(&copy);
            return devices;
        }

        public unsafe void RefreshUPnPDiscovery()
        {
            NativeModule.RefreshUPnPDiscovery(NativeModule.GetUPnPManagerInstance());
        }

        [SpecialName]
        protected void raise_UPnPDeviceDiscovered(DiscoveryEventArgs e)
        {
            var ev = UPnPDeviceDiscovered;
            if (ev != null)
                ev(e);
        }

        [SpecialName]
        protected void raise_UPnPDeviceUndiscovered(DiscoveryEventArgs e)
        {
            var ev = UPnPDeviceUndiscovered;
            if (ev != null)
                ev(e);
        }

        /// <summary>
        /// FinalizeNative must run before the delegates are cleared. Callbacks passes them to
        /// Marshal.GetFunctionPointerForDelegate, which throws on null.
        /// </summary>
        private void DestroyManaged()
        {
            FinalizeNative();
            uPnPDiscoveredEventDelegate = null;
            uPnPUndiscoveredEventDelegate = null;
        }

        private void FinalizeNative()
        {
            var manager = NativeModule.GetUPnPManagerInstance();
            NativeModule.StopUPnPDiscovery(manager);
            lock (manager) manager.Callbacks.Remove(Callbacks);
        }

        #region IDisposable Members
        /// <summary>
        /// The finalizer path (disposing false) only stops discovery and unregisters the pointers.
        /// It leaves the delegate fields untouched.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DestroyManaged();
            }
            else
            {
                FinalizeNative();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppressing finalization stops the finalizer from repeating FinalizeNative after an
            // explicit Dispose.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
