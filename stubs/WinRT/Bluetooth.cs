// Stand-in for Windows' Bluetooth LE API (WinRT) and the mouse behind it, for machines without
// Windows: the device, GATT, advertisement and enumeration types that BleTransport calls, answered
// by the simulated mouse (SimulatedMouse.cs).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Devices.Bluetooth
{
    /// <summary>
    /// Answers the Windows Bluetooth LE, GATT, advertisement and pairing calls from
    /// SimulatedMouse.Current instead of a radio. Each GetGattServicesAsync call builds fresh
    /// services and characteristics and marks the device Connected. When the mouse sets
    /// DisconnectAfter, it also starts a timer that later sets the device to Disconnected and
    /// raises ConnectionStatusChanged. After that, reads, writes and descriptor writes report
    /// Unreachable. Cache modes passed in are ignored throughout.
    /// </summary>
    public enum BluetoothCacheMode { Cached, Uncached }

    public enum BluetoothConnectionStatus { Disconnected, Connected }

    public sealed class BluetoothAdapter
    {
        public ulong BluetoothAddress { get; private set; }

        public static IAsyncOperation<BluetoothAdapter> GetDefaultAsync()
        {
            return new AsyncOperation<BluetoothAdapter>(() => new BluetoothAdapter { BluetoothAddress = SimulatedMouse.AdapterAddress });
        }
    }

    public sealed class BluetoothLEDevice : IDisposable
    {
        internal static Guid Uuid16(int id)
        {
            return new Guid(id.ToString("x8") + "-0000-1000-8000-00805f9b34fb");
        }

        readonly SimulatedMouse mouse;
        Timer dropTimer;

        BluetoothLEDevice(SimulatedMouse mouse)
        {
            this.mouse = mouse;
        }

        public string BluetoothDeviceId { get { return mouse.Id; } }
        public BluetoothConnectionStatus ConnectionStatus { get; private set; }
        public event TypedEventHandler<BluetoothLEDevice, object> ConnectionStatusChanged;

        /// <summary>
        /// Returns a fixed string, unlike Windows, which returns an AQS selector string.
        /// </summary>
        public static string GetDeviceSelector()
        {
            return "BluetoothLE";
        }

        public static IAsyncOperation<BluetoothLEDevice> FromIdAsync(string deviceId)
        {
            return new AsyncOperation<BluetoothLEDevice>(delegate()
            {
                SimulatedMouse m = SimulatedMouse.Current;
                return m != null && string.Equals(m.Id, deviceId, StringComparison.OrdinalIgnoreCase) ? new BluetoothLEDevice(m) : null;
            });
        }

        public static IAsyncOperation<BluetoothLEDevice> FromBluetoothAddressAsync(ulong bluetoothAddress)
        {
            return new AsyncOperation<BluetoothLEDevice>(delegate()
            {
                SimulatedMouse m = SimulatedMouse.Current;
                return m != null && m.Address == bluetoothAddress ? new BluetoothLEDevice(m) : null;
            });
        }

        /// <summary>The mouse's four services; the link is up once they are enumerated.</summary>
        public IAsyncOperation<GattDeviceServicesResult> GetGattServicesAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattDeviceServicesResult>(delegate()
            {
                const GattCharacteristicProperties read = GattCharacteristicProperties.Read;
                var services = new List<GattDeviceService>
                {
                    new GattDeviceService(Uuid16(0xFFF0),
                        new GattCharacteristic(this, GattCharacteristic.CommandUuid, read | GattCharacteristicProperties.Write | GattCharacteristicProperties.Notify,
                            () => new byte[] { 0x0A, 0x03, 0x22, (byte)mouse.Dpi })),
                    new GattDeviceService(Uuid16(0x180F),
                        new GattCharacteristic(this, Uuid16(0x2A19), read | GattCharacteristicProperties.Notify, () => new[] { (byte)mouse.Battery })),
                    new GattDeviceService(Uuid16(0x180A),
                        new GattCharacteristic(this, Uuid16(0x2A29), read, () => Encoding.UTF8.GetBytes(mouse.Manufacturer)),
                        new GattCharacteristic(this, Uuid16(0x2A24), read, () => Encoding.UTF8.GetBytes(mouse.Model)),
                        new GattCharacteristic(this, Uuid16(0x2A27), read, () => Encoding.UTF8.GetBytes(mouse.Hardware)),
                        new GattCharacteristic(this, Uuid16(0x2A26), read, () => Encoding.UTF8.GetBytes(mouse.Firmware))),
                    new GattDeviceService(Uuid16(0xFF12),
                        new GattCharacteristic(this, GattCharacteristic.AudioUuid, GattCharacteristicProperties.Notify, null),
                        new GattCharacteristic(this, Uuid16(0xFF15), GattCharacteristicProperties.WriteWithoutResponse, null))
                };
                lock (this)
                {
                    if (ConnectionStatus != BluetoothConnectionStatus.Connected)
                    {
                        ConnectionStatus = BluetoothConnectionStatus.Connected;
                        if (mouse.DisconnectAfter > 0)
                            dropTimer = new Timer(_ => Drop(), null, (int)(mouse.DisconnectAfter * 1000), Timeout.Infinite);
                    }
                }
                return new GattDeviceServicesResult { Status = GattCommunicationStatus.Success, Services = services };
            });
        }

        internal SimulatedMouse Mouse { get { return mouse; } }

        void Drop()
        {
            ConnectionStatus = BluetoothConnectionStatus.Disconnected;
            TypedEventHandler<BluetoothLEDevice, object> handler = ConnectionStatusChanged;
            if (handler != null) handler(this, null);
        }

        public void Dispose()
        {
            if (dropTimer != null) dropTimer.Dispose();
        }
    }
}

namespace Windows.Devices.Bluetooth.GenericAttributeProfile
{
    public enum GattCommunicationStatus { Success, Unreachable, ProtocolError, AccessDenied }

    [Flags]
    public enum GattCharacteristicProperties : uint
    {
        None = 0, Broadcast = 1, Read = 2, WriteWithoutResponse = 4, Write = 8, Notify = 16, Indicate = 32
    }

    public enum GattWriteOption { WriteWithResponse, WriteWithoutResponse }

    public enum GattClientCharacteristicConfigurationDescriptorValue { None, Notify, Indicate }

    public sealed class GattDeviceServicesResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattDeviceService> Services { get; internal set; }
    }

    public sealed class GattCharacteristicsResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IReadOnlyList<GattCharacteristic> Characteristics { get; internal set; }
    }

    public sealed class GattReadResult
    {
        public GattCommunicationStatus Status { get; internal set; }
        public IBuffer Value { get; internal set; }
    }

    public sealed class GattValueChangedEventArgs
    {
        public IBuffer CharacteristicValue { get; internal set; }
    }

    public sealed class GattSession : IDisposable
    {
        public bool MaintainConnection { get; set; }

        /// <summary>
        /// The deviceId is ignored and a session is always returned. MaintainConnection has no
        /// effect here, unlike Windows, where it keeps the link to the device open.
        /// </summary>
        public static IAsyncOperation<GattSession> FromDeviceIdAsync(string deviceId)
        {
            return new AsyncOperation<GattSession>(() => new GattSession());
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattDeviceService : IDisposable
    {
        readonly GattCharacteristic[] characteristics;

        internal GattDeviceService(Guid uuid, params GattCharacteristic[] characteristics)
        {
            Uuid = uuid;
            this.characteristics = characteristics;
        }

        public Guid Uuid { get; private set; }

        public IAsyncOperation<GattCharacteristicsResult> GetCharacteristicsAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattCharacteristicsResult>(() => new GattCharacteristicsResult
            {
                Status = GattCommunicationStatus.Success,
                Characteristics = characteristics
            });
        }

        public void Dispose()
        {
        }
    }

    public sealed class GattCharacteristic
    {
        internal static readonly Guid CommandUuid = new Guid("0783b03e-8535-b5a0-7140-a304d2495cb8");
        internal static readonly Guid AudioUuid = BluetoothLEDevice.Uuid16(0xFF14);

        readonly BluetoothLEDevice device;
        readonly Func<byte[]> read;
        bool notifying;
        int subscription;

        internal GattCharacteristic(BluetoothLEDevice device, Guid uuid, GattCharacteristicProperties properties, Func<byte[]> read)
        {
            this.device = device;
            Uuid = uuid;
            CharacteristicProperties = properties;
            this.read = read;
        }

        public Guid Uuid { get; private set; }
        public GattCharacteristicProperties CharacteristicProperties { get; private set; }
        public event TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> ValueChanged;

        bool Online { get { return device.ConnectionStatus == BluetoothConnectionStatus.Connected; } }

        public IAsyncOperation<GattReadResult> ReadValueAsync(BluetoothCacheMode cacheMode)
        {
            return new AsyncOperation<GattReadResult>(delegate()
            {
                if (!Online) return new GattReadResult { Status = GattCommunicationStatus.Unreachable };
                if (read == null) return new GattReadResult { Status = GattCommunicationStatus.ProtocolError };
                return new GattReadResult { Status = GattCommunicationStatus.Success, Value = new Windows.Storage.Streams.Buffer(read()) };
            });
        }

        /// <summary>The command characteristic takes 0A 03 22 xx, which sets the DPI to xx.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteValueAsync(IBuffer value, GattWriteOption writeOption)
        {
            return new AsyncOperation<GattCommunicationStatus>(delegate()
            {
                // Only this stub's own Buffer type is accepted, since the cast fails for any other
                // IBuffer, unlike Windows, which takes any IBuffer. The writeOption is ignored.
                byte[] data = ((Windows.Storage.Streams.Buffer)value).Data;
                if (!Online) return GattCommunicationStatus.Unreachable;
                if (Uuid != CommandUuid || data.Length != 4 || data[0] != 0x0A || data[1] != 0x03 || data[2] != 0x22)
                    return GattCommunicationStatus.ProtocolError;
                device.Mouse.Dpi = data[3];
                return GattCommunicationStatus.Success;
            });
        }

        /// <summary>Notify or Indicate turns notifications on (and the voice key's audio, on 0xFF14); None turns them off.</summary>
        public IAsyncOperation<GattCommunicationStatus> WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue clientCharacteristicConfigurationDescriptorValue)
        {
            return new AsyncOperation<GattCommunicationStatus>(delegate()
            {
                if (!Online) return GattCommunicationStatus.Unreachable;
                int mine;
                lock (this)
                {
                    notifying = clientCharacteristicConfigurationDescriptorValue != GattClientCharacteristicConfigurationDescriptorValue.None;
                    mine = ++subscription;
                }
                if (notifying && Uuid == AudioUuid)
                    device.Mouse.Play(() => notifying && mine == subscription && Online, Notify);
                return GattCommunicationStatus.Success;
            });
        }

        void Notify(byte[] data)
        {
            TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler = ValueChanged;
            if (handler != null) handler(this, new GattValueChangedEventArgs { CharacteristicValue = new Windows.Storage.Streams.Buffer(data) });
        }
    }
}

namespace Windows.Devices.Bluetooth.Advertisement
{
    public enum BluetoothLEScanningMode { Passive, Active }

    public sealed class BluetoothLEAdvertisement
    {
        readonly List<Guid> serviceUuids = new List<Guid>();

        public string LocalName { get; internal set; }
        public IList<Guid> ServiceUuids { get { return serviceUuids; } }
    }

    public sealed class BluetoothLEAdvertisementReceivedEventArgs
    {
        public ulong BluetoothAddress { get; internal set; }
        public BluetoothLEAdvertisement Advertisement { get; internal set; }
    }

    /// <summary>Between Start and Stop, the mouse advertises about every 100 ms.</summary>
    public sealed class BluetoothLEAdvertisementWatcher
    {
        Timer timer;

        public BluetoothLEScanningMode ScanningMode { get; set; }
        public event TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> Received;

        public void Start()
        {
            // ScanningMode is ignored, and this stub has no Stopped event. Received is raised from
            // a timer thread at once and then every 100 ms while a mouse is current.
            timer = new Timer(_ => Advertise(), null, 0, 100);
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
        }

        void Advertise()
        {
            SimulatedMouse m = SimulatedMouse.Current;
            TypedEventHandler<BluetoothLEAdvertisementWatcher, BluetoothLEAdvertisementReceivedEventArgs> handler = Received;
            if (m == null || handler == null) return;
            var adv = new BluetoothLEAdvertisement { LocalName = m.Name };
            adv.ServiceUuids.Add(BluetoothLEDevice.Uuid16(0xFFF0));
            handler(this, new BluetoothLEAdvertisementReceivedEventArgs { BluetoothAddress = m.Address, Advertisement = adv });
        }
    }
}

namespace Windows.Devices.Enumeration
{
    public enum DevicePairingProtectionLevel { Default, None, Encryption, EncryptionAndAuthentication }

    public enum DevicePairingResultStatus { Paired, NotReadyToPair, NotPaired, AlreadyPaired, Failed }

    public sealed class DevicePairingResult
    {
        public DevicePairingResultStatus Status { get; internal set; }
    }

    public sealed class DeviceInformationPairing
    {
        readonly SimulatedMouse mouse;

        internal DeviceInformationPairing(SimulatedMouse mouse)
        {
            this.mouse = mouse;
        }

        public bool IsPaired { get { return mouse.Paired; } }

        public IAsyncOperation<DevicePairingResult> PairAsync(DevicePairingProtectionLevel minProtectionLevel)
        {
            return new AsyncOperation<DevicePairingResult>(delegate()
            {
                // The minProtectionLevel is ignored and pairing never fails: the first call gives
                // Paired and later calls give AlreadyPaired.
                lock (mouse)
                {
                    if (mouse.Paired) return new DevicePairingResult { Status = DevicePairingResultStatus.AlreadyPaired };
                    mouse.Paired = true;
                    return new DevicePairingResult { Status = DevicePairingResultStatus.Paired };
                }
            });
        }
    }

    public sealed class DeviceInformation
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public DeviceInformationPairing Pairing { get; private set; }

        /// <summary>The system's device list: the mouse when it is listed.</summary>
        public static IAsyncOperation<DeviceInformationCollection> FindAllAsync(string aqsFilter)
        {
            return new AsyncOperation<DeviceInformationCollection>(delegate()
            {
                var list = new List<DeviceInformation>();
                SimulatedMouse m = SimulatedMouse.Current;
                // The aqsFilter is ignored, unlike Windows, which filters the device list by it.
                // At most the one current mouse is listed.
                if (m != null && m.Listed)
                    list.Add(new DeviceInformation { Id = m.Id, Name = m.Name, Pairing = new DeviceInformationPairing(m) });
                return new DeviceInformationCollection(list);
            });
        }
    }

    public sealed class DeviceInformationCollection : ReadOnlyCollection<DeviceInformation>
    {
        internal DeviceInformationCollection(IList<DeviceInformation> list) : base(list)
        {
        }
    }
}
