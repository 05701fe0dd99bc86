/*
 * Carries discovery results from native code to managed subscribers.
 * AppCoreHelpers.TVInfoToDeviceInfo turns a native TV record into a DeviceInfo. AppCoreBase
 * declares the operations a concrete core implements, plus two static events that subclasses raise
 * through the protected raise_ helpers. Because the events are static, a handler added through
 * AppCoreBase hears every call of the matching raise_ helper, whichever instance makes it. The
 * three EventArgs classes only hold the values given to their constructors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AppCoreSpace
{
  public class DiscoveryEventArgs : EventArgs
  {
    private DeviceInfo deviceInfo;

    public DiscoveryEventArgs(DeviceInfo deviceInfo)
    {
      this.deviceInfo = deviceInfo;
    }

    public DeviceInfo Device
    {
      get
      {
        return this.deviceInfo;
      }
    }
  }

  public class MetadataEventArgs : EventArgs
  {
    private string _ip;
    private string _data;

    public MetadataEventArgs(string ip, string data)
    {
      this._ip = ip;
      this._data = data;
    }
    
    public string ip
    {
      get
      {
        return this._ip;
      }
    }

    public string metadata
    {
      get
      {
        return this._data;
      }
    }

  }

  public class DisconnectedEventArgs : EventArgs
  {
    private string _ip;

    public DisconnectedEventArgs(string ip)
    {
      this._ip = ip;
    }
    
    public string ip
    {
      get
      {
        return this._ip;
      }
    }
  }

  public class AppCoreHelpers
  {
    /// <summary>
    /// Copies a native TV record into a managed DeviceInfo. The pointer must be non-null and point
    /// to a full record of at least 672 bytes, the size of the marshalled DeviceInfo.
    /// </summary>
    public static unsafe DeviceInfo TVInfoToDeviceInfo(TVInfo* tv)
    {
      // The marshalled copy fills every field; the fields set below are read again directly
      // from their fixed byte offsets.
      DeviceInfo devInfo = (DeviceInfo) Marshal.PtrToStructure((IntPtr) tv, typeof (DeviceInfo));
      
      // These offsets match those NativeModule.WriteRecord writes: port at 640, Type at 644, the
      // TTX byte at 648, the MHP byte at 649, SupportFunction at 652, ModelYear at 656 and
      // DeviceType at 660.
      devInfo.DeviceType         = *(int*) ((byte*) tv + 660);
      // Any nonzero byte reads as true. A description giving MHP 256 is stored by WriteRecord as
      // byte 0, so it reads false here.
      devInfo.MHP                = *((byte*) tv + 649) != 0;
      devInfo.ModelYear          = *(int*) ((byte*) tv + 656);
      devInfo.Port               = *(int*) ((byte*) tv + 640);
      devInfo.SupportFunction    = *(int*) ((byte*) tv + 652);
      devInfo.TTX                = *((byte*) tv + 648) != 0;
      devInfo.Type               = *(int*) ((byte*) tv + 644);

      return devInfo;
    }
  }
  
  public abstract class AppCoreBase
  {
    /// <summary>
    /// Handlers receive only the event args, with no sender.
    /// </summary>
    public delegate void DiscoveryEventHandler(DiscoveryEventArgs e);

    public abstract void StartUPnPDeviceDiscovery();
    
    public abstract void StopUPnPDeviceDiscovery();

    public abstract List<DeviceInfo> GetDeviceList();
    
    static public event DiscoveryEventHandler UPnPDeviceDiscovered;
    
    static protected void raise_UPnPDeviceDiscovered(DiscoveryEventArgs e)
    {
      // Copying the delegate first means a handler removed on another thread between the null
      // check and the call can't leave a null to invoke.
      DiscoveryEventHandler handler = UPnPDeviceDiscovered;
      if (handler != null)
        handler(e);
    }

    static public event DiscoveryEventHandler UPnPDeviceUndiscovered;
    
    static protected void raise_UPnPDeviceUndiscovered(DiscoveryEventArgs e)
    {
      DiscoveryEventHandler handler = UPnPDeviceUndiscovered;
      if (handler != null)
        handler(e);
    }
  }
}
