/*
 * Finds a Bluetooth LE mouse, connects to it and exposes its vendor command characteristic and
 * battery level through the Windows Runtime Bluetooth APIs. The static Open call first looks at
 * device entries the system already knows, ranks them, and tries each. If none of them works, it
 * falls back to an active advertisement scan. A connection is only returned when Initialize finds
 * the vendor service and its command characteristic. Notifications feed the Report and
 * BatteryChanged events, and every async WinRT call is waited on synchronously with a timeout. Log
 * lines produced before the instance exists are kept in a pending list and handed to the new
 * instance's history.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Foundation;
using Windows.Storage.Streams;
namespace AiMouseKeyTest
{
    /// <summary>BLE 连接：厂商命令特征 + 电量（可选）。</summary>
    public sealed class BleTransport : IDisposable
    {
        /// <summary>
        /// Receives every message from both the static connect path and instance logging, so a host
        /// can watch the search before any instance exists. Exceptions thrown by the handler are
        /// swallowed.
        /// </summary>
        public static Action<string> StaticLog;


        #region 常量
        /// <summary>
        /// Cap on both the pending list and the instance history. When a message is added past this
        /// count, the oldest one is dropped, so at most 60 lines are ever kept.
        /// </summary>
        const int LogHistory = 60;

        /// <summary>
        /// These use the Bluetooth base UUID form, which is why ShortUuid can render them as
        /// four-digit short ids in log lines.
        /// </summary>
        public static readonly Guid BatteryServiceUuid = new Guid("0000180f-0000-1000-8000-00805f9b34fb");
        public static readonly Guid BatteryLevelUuid = new Guid("00002a19-0000-1000-8000-00805f9b34fb");
        public static readonly Guid DeviceInfoUuid = new Guid("0000180a-0000-1000-8000-00805f9b34fb");
        public static readonly Guid ManufacturerUuid = new Guid("00002a29-0000-1000-8000-00805f9b34fb");
        public static readonly Guid ModelUuid = new Guid("00002a24-0000-1000-8000-00805f9b34fb");
        public static readonly Guid FirmwareUuid = new Guid("00002a26-0000-1000-8000-00805f9b34fb");
        public static readonly Guid HardwareUuid = new Guid("00002a27-0000-1000-8000-00805f9b34fb");

        // 厂商服务
        public static readonly Guid VendorServiceUuid = new Guid("0000fff0-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// The command characteristic inside the vendor service. ReadDpi and WriteDpi use it, and
        /// Initialize fails without it.
        /// </summary>
        public static readonly Guid VendorCommandUuid = new Guid("0783b03e-8535-b5a0-7140-a304d2495cb8");

        // 0xFF12 服务
        public static readonly Guid AudioServiceUuid = new Guid("0000ff12-0000-1000-8000-00805f9b34fb");
        /// <summary>
        /// Declared for the 0xFF12 service; Initialize subscribes to any characteristic there that
        /// supports notify or indicate, whatever its UUID.
        /// </summary>
        public static readonly Guid AudioWriteUuid = new Guid("0000ff15-0000-1000-8000-00805f9b34fb");
        public static readonly Guid AudioNotifyUuid = new Guid("0000ff14-0000-1000-8000-00805f9b34fb");

        /// <summary>
        /// Matched as case-insensitive substrings, not exact names, so a device name that contains
        /// one of these anywhere counts as a match.
        /// </summary>
        static readonly string[] KnownNames =
        {
            "YUN Mouse", "Ai Mouse", "AI Mouse", "uMouse", "JSM AiMouse", "LE-AB2030", "SIMONTEK"
        };
        #endregion 常量

        #region 事件
        /// <summary>
        /// Each instance message is delivered here as soon as it is logged, and FlushLog replays
        /// the buffered history here too.
        /// </summary>
        public event Action<string> Log;
        /// <summary>
        /// Raised from the notification callback with the raw payload and the UUID of the
        /// characteristic it came from. Battery notifications never reach this event.
        /// </summary>
        public event Action<byte[], Guid> Report;
        /// <summary>
        /// Raised after a successful battery read and after each battery notification whose value
        /// is 100 or less.
        /// </summary>
        public event Action<int> BatteryChanged;
        /// <summary>
        /// Only ReadDpi raises this, and only when the reply carries the expected three-byte DPI
        /// prefix.
        /// </summary>
        public event Action<int> DpiReported;
        /// <summary>
        /// Raised when the device reports a disconnect that is not filtered out as the early flap
        /// after connecting and the transport is not disposed.
        /// </summary>
        public event Action<string> Disconnected;
        #endregion 事件

        #region 字段
        /// <summary>
        /// Guards both the log history and the subscription list.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Serializes ReadBattery so that two battery reads never overlap.
        /// </summary>
        readonly object batteryGate = new object();
        /// <summary>
        /// Holds log lines up to LogHistory, seeded from the pending list when the instance is
        /// built, until FlushLog drains it.
        /// </summary>
        readonly List<string> history = new List<string>();
        BluetoothLEDevice device;
        GattSession session;
        /// <summary>
        /// Volatile because readers take a local copy of it without a lock while Dispose may clear
        /// it on another thread.
        /// </summary>
        volatile GattCharacteristic commandChar;
        volatile GattCharacteristic batteryChar;

        GattDeviceService vendorService;
        GattDeviceService batteryService;
        GattDeviceService infoService;
        GattDeviceService audioService;

        /// <summary>
        /// Successful subscriptions only. Dispose uses the stored handler to unhook each one and to
        /// turn off its notifications.
        /// </summary>
        readonly List<NotifySubscription> subscribed = new List<NotifySubscription>();
        /// <summary>
        /// Every service from enumeration, kept so Dispose can release all of them, including
        /// services that match no known UUID.
        /// </summary>
        readonly List<GattDeviceService> gattServices = new List<GattDeviceService>();
        /// <summary>
        /// Per-service characteristic lists, locked on the dictionary itself. Failed enumerations
        /// are cached as empty lists.
        /// </summary>
        readonly Dictionary<GattDeviceService, List<GattCharacteristic>> charCache = new Dictionary<GattDeviceService, List<GattCharacteristic>>();
        volatile bool connected;
        volatile bool disposed;
        /// <summary>
        /// Set once a disconnect that arrives within 800 ms of connecting has been ignored, so only
        /// one such early event is swallowed.
        /// </summary>
        volatile bool ignoredFirstDisconnect;
        /// <summary>
        /// Starts at int.MinValue until Initialize or MarkConnected stamps the real tick count.
        /// </summary>
        int connectedAtTicks = int.MinValue;
        /// <summary>
        /// -1 means no valid reading yet. Otherwise it is a percentage between 0 and 100.
        /// </summary>
        volatile int lastBattery = -1;
        /// <summary>
        /// Cached adapter address shared by all callers. An empty string is also cached, meaning
        /// the adapter could not be determined.
        /// </summary>
        static string localRadioText;

        static DateTime localRadioStamp;
        #endregion 字段

        #region 属性
        public string DeviceName { get; private set; }
        public string AddressText { get; private set; }
        public ulong Address { get; private set; }
        public int LastBattery { get { return lastBattery; } }
        public bool Connected { get { return connected && !disposed; } }
        public bool HasBattery { get { return batteryChar != null; } }
        #endregion 属性

        #region 构造
        /// <summary>
        /// Private, so instances only come from the Open paths after GATT services have been
        /// enumerated. Pending log lines are copied into history so FlushLog can later replay
        /// messages logged before the connection existed.
        /// </summary>
        BleTransport(BluetoothLEDevice dev, ulong address, string name, List<string> pending)
        {
            device = dev;
            // Falls back to the default display name when the device entry or advertisement has no
            // name.
            DeviceName = string.IsNullOrEmpty(name) ? "YUN Mouse" : name;
            Address = address;
            AddressText = FormatAddress(address);
            if (pending != null)
            {
                history.AddRange(pending);
            }
        }
        #endregion 构造

        #region 公开方法
        #region Open
        /// <summary>
        /// Returns a fully initialized transport, or null. Any exception thrown along the way is
        /// logged and turned into null rather than passed to the caller. The target may be empty, a
        /// MAC in "AA:BB:CC:DD:EE:FF" form, or a piece of the device name.
        /// </summary>
        public static BleTransport Open(string target, int timeoutMs)
        {
            List<string> pending = new List<string>();
            // The scan fallback always listens for at least 4 s. For example, a timeout of 1500 ms
            // still scans for 4000 ms, while 6000 ms scans for 6000 ms.
            int scanMs = Math.Max(timeoutMs, 4000);
            try
            {
                var candidates = FindCandidates(target);
                if (candidates.Count == 0)
                {
                    ulong directAddress;
                    // With no known entry and no usable address, scanning advertisements is the
                    // only way left to find the device.
                    if (!TryParseMac(target ?? "", out directAddress))
                    {
                        InfoStatic(pending, "设备列表里没有匹配的鼠标，改用广播扫描…");
                        return OpenByScan(scanMs, timeoutMs, pending, null);
                    }
                    InfoStatic(pending, "按指定地址尝试 " + FormatAddress(directAddress));
                    var directDevice = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(directAddress), timeoutMs);
                    // A failed lookup often means the device is asleep. Waiting up to 4 s for its
                    // advertisement and then retrying gives it one more chance.
                    if (directDevice == null && WaitForAdvertisement(directAddress, 4000))
                    {
                        InfoStatic(pending, "收到广播，重试…");
                        directDevice = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(directAddress), timeoutMs);
                    }
                    if (directDevice == null)
                    {
                        InfoStatic(pending, "无法创建设备对象（请唤醒鼠标、确认在蓝牙模式、必要时重新配对）");
                        return null;
                    }
                    // Services are enumerated uncached with at least 8 s allowed, so the result
                    // reflects the live device rather than the system cache.
                    var services = Wait(directDevice.GetGattServicesAsync(BluetoothCacheMode.Uncached), Math.Max(timeoutMs, 8000));
                    if (services == null || services.Status != GattCommunicationStatus.Success || services.Services == null)
                    {
                        InfoStatic(pending, "枚举 GATT 服务失败：" + (services == null ? "timeout" : services.Status.ToString()));
                        // The device object is released here because no transport was created to
                        // take ownership of it.
                        try { directDevice.Dispose(); } catch { /* ignore */ }
                        return null;
                    }
                    // The direct-address path has no device entry to read a name from, so the
                    // default name is used.
                    var directTransport = new BleTransport(directDevice, directAddress, "YUN Mouse", pending);
                    if (directTransport.Initialize(services.Services))
                    {
                        return directTransport;
                    }
                    // Dispose releases the services, device and any subscriptions that Initialize
                    // managed to attach before it failed.
                    directTransport.Dispose();
                    return null;
                }
                ulong targetAddress;
                bool hasAddr = TryParseMac(target ?? "", out targetAddress);
                foreach (var info in candidates)
                {
                    ulong cAddr = 0;
                    // If the id cannot be parsed, cAddr stays 0, so the address is logged as
                    // 00:00:00:00:00:00 and the scan fallback is not given this entry.
                    TryParseAddress(info.Id, out cAddr);
                    string cName = string.IsNullOrEmpty(info.Name) ? "YUN Mouse" : info.Name;
                    // When no explicit address was requested, entries recorded under another
                    // Bluetooth adapter are skipped, since their ids name a radio other than the
                    // current default one.
                    if (!hasAddr && !IsCurrentRadio(info))
                    {
                        InfoStatic(pending, "跳过非当前适配器条目：" + FormatAddress(cAddr));
                        continue;
                    }
                    bool paired = false;
                    // Reading the pairing state can throw, so any failure is treated as not
                    // paired. The value is only used for logging here.
                    try { paired = info.Pairing != null && info.Pairing.IsPaired; }
                    catch { }
                    InfoStatic(pending, "候选：" + cName + " " + FormatAddress(cAddr) + (paired ? "（已配对）" : "（未配对）"));
                    InfoStatic(pending, "  id=" + info.Id);
                    BluetoothLEDevice dev;
                    GattDeviceServicesResult services;
                    // Candidates come in score order, so the first one that connects and
                    // initializes wins.
                    if (!ConnectOnce(info, cAddr, timeoutMs, pending, out dev, out services))
                    {
                        continue;
                    }
                    if (services == null || services.Status != GattCommunicationStatus.Success || services.Services == null)
                    {
                        InfoStatic(pending, "该候选不可用：" + (services == null ? "timeout" : services.Status.ToString()));
                        if (dev != null)
                        {
                            try { dev.Dispose(); } catch { /* ignore */ }
                        }
                        continue;
                    }
                    // The services result is handed to the transport, which keeps each service so
                    // it can dispose them later.
                    var t = new BleTransport(dev, cAddr, cName, pending);
                    if (t.Initialize(services.Services))
                    {
                        return t;
                    }
                    t.Dispose();
                }
                InfoStatic(pending, "所有候选都连接失败。");
                // The addresses of all candidates are passed to the scan, so a device whose
                // advertisement has neither a known name nor the vendor UUID can still match by
                // address.
                var tried = new List<ulong>();
                foreach (var info in candidates)
                {
                    ulong addr;
                    if (TryParseAddress(info.Id, out addr))
                    {
                        tried.Add(addr);
                    }
                }
                return OpenByScan(scanMs, timeoutMs, pending, tried);
            }
            catch (Exception ex)
            {
                InfoStatic(pending, "连接异常：" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Scans, then tries each matching advertiser in turn, using the same ConnectOnce and
        /// Initialize steps as the device-entry path. knownAddresses may be null, in which case
        /// only name and UUID matching apply.
        /// </summary>
        static BleTransport OpenByScan(int scanMs, int timeoutMs, List<string> pending, List<ulong> knownAddresses)
        {
            InfoStatic(pending, "扫描 BLE 广播（" + scanMs + " ms）…");
            var advs = ScanTargets(scanMs);
            if (advs.Count == 0)
            {
                InfoStatic(pending, "没有扫到任何广播");
            }
            foreach (var adv in advs)
            {
                // Only advertisers that IsOurDevice accepts are tried. Other devices heard during
                // the scan are skipped without being logged.
                if (!IsOurDevice(adv, knownAddresses))
                {
                    continue;
                }
                InfoStatic(pending, "广播匹配：" + FormatAddress(adv.Address) + " " + adv.Name + "  uuid=" + UuidList(adv));
                BluetoothLEDevice dev;
                GattDeviceServicesResult services;
                // No device entry is available for an advertiser, so ConnectOnce goes straight to
                // creating the device from its address.
                if (!ConnectOnce(null, adv.Address, timeoutMs, pending, out dev, out services))
                {
                    continue;
                }
                if (services == null || services.Status != GattCommunicationStatus.Success || services.Services == null)
                {
                    InfoStatic(pending, "广播设备连接失败：" + (services == null ? "timeout" : services.Status.ToString()));
                    if (dev != null)
                    {
                        try { dev.Dispose(); } catch { /* ignore */ }
                    }
                    continue;
                }
                string name = string.IsNullOrEmpty(adv.Name) ? "YUN Mouse" : adv.Name;
                var t = new BleTransport(dev, adv.Address, name, pending);
                if (t.Initialize(services.Services))
                {
                    return t;
                }
                t.Dispose();
            }
            InfoStatic(pending, "排查：鼠标唤醒 / 蓝牙模式；或运行 BleTest.exe --scan 确认是否在广播");
            return null;
        }

        /// <summary>
        /// One entry per address heard during a scan. Name keeps the first non-empty local name
        /// seen, and ServiceUuids gathers every distinct UUID advertised.
        /// </summary>
        sealed class AdvDevice
        {
            public ulong Address;
            public string Name = "";
            public List<Guid> ServiceUuids = new List<Guid>();
        }

        /// <summary>
        /// Accepts a device if any of three tests holds, checked in order: a known name fragment,
        /// the vendor service UUID among its advertised UUIDs, or an address listed in
        /// knownAddresses.
        /// </summary>
        static bool IsOurDevice(AdvDevice device, List<ulong> knownAddresses)
        {
            if (MatchesKnownName(device.Name))
            {
                return true;
            }
            foreach (Guid uuid in device.ServiceUuids)
            {
                if (uuid == VendorServiceUuid)
                {
                    return true;
                }
            }
            if (knownAddresses != null && knownAddresses.Contains(device.Address))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Formats the advertised UUIDs for the log, with standard ones shortened, for example
        /// "0xFFF0,0x180F". It returns "-" when none were advertised.
        /// </summary>
        static string UuidList(AdvDevice device)
        {
            if (device.ServiceUuids.Count == 0)
            {
                return "-";
            }
            StringBuilder sb = new StringBuilder();
            foreach (Guid u in device.ServiceUuids)
            {
                if (sb.Length > 0)
                {
                    sb.Append(',');
                }
                sb.Append(ShortUuid(u));
            }
            return sb.ToString();
        }

        /// <summary>
        /// 主动扫描一段时间内收到的广播，按蓝牙地址去重，
        /// 记录名称和广播的服务 UUID。扫描结束后总会停止监听。
        /// </summary>
        static List<AdvDevice> ScanTargets(int ms)
        {
            // The Received callback runs apart from the thread that sleeps below, so every access
            // to this map is done under a lock on it.
            Dictionary<ulong, AdvDevice> seen = new Dictionary<ulong, AdvDevice>();
            BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
            // Active mode sends scan requests, so scan responses, which may carry the local name,
            // are also received.
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += (sender, args) =>
            {
                lock (seen)
                {
                    AdvDevice d;
                    if (!seen.TryGetValue(args.BluetoothAddress, out d))
                    {
                        d = new AdvDevice();
                        d.Address = args.BluetoothAddress;
                        seen[args.BluetoothAddress] = d;
                    }
                    BluetoothLEAdvertisement adv = args.Advertisement;
                    if (adv != null)
                    {
                        if (string.IsNullOrEmpty(d.Name) && !string.IsNullOrEmpty(adv.LocalName))
                        {
                            d.Name = adv.LocalName;
                        }
                        foreach (Guid u in adv.ServiceUuids)
                        {
                            if (!d.ServiceUuids.Contains(u))
                            {
                                d.ServiceUuids.Add(u);
                            }
                        }
                    }
                }
            };
            try
            {
                watcher.Start();
                // The wait advances in 200 ms steps, so the scan length is rounded up to a
                // multiple of 200. For example, 4000 ms gives 20 sleeps, and 4100 ms gives 21
                // sleeps, or 4200 ms.
                for (int t = 0; t < ms; t += 200)
                {
                    Thread.Sleep(200);
                }
            }
            catch
            {
                /* 无蓝牙 */
            }
            finally
            {
                // Stop runs in finally so the watcher is released even if Start threw, for example
                // when there is no Bluetooth radio. In that case the returned list is empty.
                try { watcher.Stop(); } catch { /* ignore */ }
            }

            List<AdvDevice> list = new List<AdvDevice>();
            lock (seen)
            {
                foreach (var kv in seen)
                {
                    list.Add(kv.Value);
                }
            }
            return list;
        }

        /// <summary>
        /// Lists known Bluetooth LE device entries that match the target, sorted by score from
        /// highest to lowest. It returns an empty list if enumeration fails or does not finish
        /// within 6 s.
        /// </summary>
        static List<DeviceInformation> FindCandidates(string target)
        {
            List<DeviceInformation> result = new List<DeviceInformation>();
            string localRadio = LocalRadioText();
            ulong targetAddress;
            bool hasAddr = TryParseMac(target ?? "", out targetAddress);

            DeviceInformationCollection all = Wait(
                DeviceInformation.FindAllAsync(BluetoothLEDevice.GetDeviceSelector()),
                6000);
            if (all == null)
            {
                return result;
            }
            List<KeyValuePair<int, DeviceInformation>> scored = new List<KeyValuePair<int, DeviceInformation>>();
            foreach (DeviceInformation info in all)
            {
                ulong cAddr;
                bool parsed = TryParseAddress(info.Id, out cAddr);
                string cName = info.Name ?? "";
                bool nameMatch;
                // With an address target, an entry matches by its parsed address. With any other
                // non-empty target, it matches when its name contains the target. With an empty
                // target, it matches against the known name fragments.
                if (hasAddr)
                {
                    nameMatch = parsed && cAddr == targetAddress;
                }
                else if (!string.IsNullOrEmpty(target))
                {
                    nameMatch = cName.IndexOf(target, StringComparison.OrdinalIgnoreCase) >= 0;
                }
                else
                {
                    nameMatch = MatchesKnownName(cName);
                }
                if (!nameMatch)
                {
                    // With an address target, entries with a known name are also kept, so a device
                    // that changed address can still be found. They score lower than the exact
                    // address match.
                    if (hasAddr && MatchesKnownName(cName))
                    {
                        nameMatch = true;
                    }
                }
                if (!nameMatch)
                {
                    continue;
                }
                int score = 0;
                if (hasAddr)
                {
                    if (parsed && cAddr == targetAddress)
                    {
                        // Above adapter, pairing and name together, so the exact match leads.
                        score += 8;
                    }
                }
                // 设备 id 中含当前适配器地址的条目优先
                if (localRadio.Length > 0 && info.Id.ToLowerInvariant().IndexOf(localRadio, StringComparison.Ordinal) >= 0)
                {
                    score += 4;
                }
                bool paired = false;
                try { paired = info.Pairing != null && info.Pairing.IsPaired; }
                catch { /* ignore */ }
                if (paired)
                {
                    // Example scores: a paired entry on the current adapter scores 4 + 2 = 6. An
                    // exact address match alone scores 8, which beats even 4 + 2 + 1 = 7.
                    score += 2;
                }
                if (!string.IsNullOrEmpty(target) && cName.Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    score += 1;
                }
                scored.Add(new KeyValuePair<int, DeviceInformation>(score, info));
            }
            // Sorting by descending score. List.Sort is not stable, so entries with equal scores
            // may come back in any order.
            scored.Sort(delegate(KeyValuePair<int, DeviceInformation> a, KeyValuePair<int, DeviceInformation> b)
            {
                return b.Key.CompareTo(a.Key);
            });
            foreach (var kv in scored)
            {
                result.Add(kv.Value);
            }
            return result;
        }

        /// <summary>
        /// Returns false for a null or empty name, so nameless devices never match by name.
        /// </summary>
        static bool MatchesKnownName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (string known in KnownNames)
            {
                if (name.IndexOf(known, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 当前默认蓝牙适配器地址（小写，冒号分隔），结果缓存 5 秒。
        /// 返回 "" 表示无法确认当前适配器。
        /// </summary>
        static string LocalRadioText()
        {
            // Within five seconds of the last lookup, the cached text is returned even if it is
            // the empty string from a failed lookup.
            if (localRadioText != null && (DateTime.UtcNow - localRadioStamp).TotalSeconds < 5)
            {
                return localRadioText;
            }
            BluetoothAdapter adapter;
            try
            {
                adapter = Wait(BluetoothAdapter.GetDefaultAsync(), 4000);
                // The adapter address is formatted and then lowered, giving "aa:bb:cc:dd:ee:ff"
                // form, to match the lowered device ids it is compared against.
                localRadioText = adapter == null ? "" : FormatAddress(adapter.BluetoothAddress).ToLowerInvariant();
            }
            catch
            {
                localRadioText = "";
            }
            localRadioStamp = DateTime.UtcNow;
            return localRadioText;
        }

        /// <summary>
        /// 连接一次候选设备，返回 (BluetoothLEDevice, 枚举 GATT 结果)。
        /// 先按设备 id，再按蓝牙地址创建设备对象；服务用 Uncached 模式枚举。
        /// </summary>
        static bool ConnectOnce(DeviceInformation info, ulong address, int timeoutMs,
            List<string> pending,
            out BluetoothLEDevice dev, out GattDeviceServicesResult services)
        {
            // Both outputs are set first so every early return leaves them defined.
            dev = null;
            services = null;
            // 优先按 WinRT 设备 id 连接
            if (info != null)
            {
                try
                {
                    // FromIdAsync may throw instead of returning null. The failure is logged and
                    // the address-based attempts below still run.
                    dev = Wait(BluetoothLEDevice.FromIdAsync(info.Id), timeoutMs);
                }
                catch (Exception ex)
                {
                    InfoStatic(pending, "FromIdAsync 失败：" + ex.Message);
                }
            }
            if (dev == null)
            {
                dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address), timeoutMs);
            }
            // Waits only 1.2 s for an advertisement here, shorter than the direct-address path in
            // Open, because several candidates may each need this wait.
            if (dev == null && WaitForAdvertisement(address, 1200))
            {
                InfoStatic(pending, "收到广播，重试连接…");
                dev = Wait(BluetoothLEDevice.FromBluetoothAddressAsync(address), timeoutMs);
            }
            if (dev == null)
            {
                InfoStatic(pending, "无法创建设备对象（FromIdAsync / FromBluetoothAddressAsync 均为 null）");
                InfoStatic(pending, "请确认鼠标已开机并切到蓝牙模式，按一下按键唤醒");
                return false;
            }
            // Returns true as soon as a device object exists, even if services is null because it
            // timed out, or reports a failure status. Callers must check services themselves. At
            // least 12 s is allowed for enumeration.
            services = Wait(
                dev.GetGattServicesAsync(BluetoothCacheMode.Uncached),
                Math.Max(timeoutMs, 12000));
            return true;
        }

        /// <summary>
        /// 等设备广播。发现到时立即返回 true，而不是傻等满 ms，
        /// 这样尽快重试下一步操作。
        /// </summary>
        static bool WaitForAdvertisement(ulong address, int ms)
        {
            // The watcher callback sets this event only for the wanted address. Wait(ms) then
            // returns true as soon as it is set, or false after the full ms.
            ManualResetEventSlim found = new ManualResetEventSlim(false);
            BluetoothLEAdvertisementWatcher watcher = new BluetoothLEAdvertisementWatcher();
            watcher.ScanningMode = BluetoothLEScanningMode.Active;
            watcher.Received += (sender, args) =>
            {
                if (args.BluetoothAddress != address)
                {
                    return;
                }
                // 扫描停止后仍可能有迟到的 Received 回调。
                try
                {
                    found.Set();
                }
                catch (ObjectDisposedException)
                {
                    /* 扫描已结束 */
                }
            };
            try
            {
                watcher.Start();
                // The return value is evaluated before finally stops the watcher, so a match found
                // right at the end of the wait is still reported.
                return found.Wait(ms);
            }
            catch
            {
                return false;
            }
            finally
            {
                try { watcher.Stop(); } catch { /* ignore */ }
            }
        }

        /// <summary>
        /// Requests pairing with encryption and waits up to 30 s. It returns true for both newly
        /// paired and already paired devices, and false on null info, timeout or exception. A null
        /// pending list suppresses all logging.
        /// </summary>
        public static bool TryPair(DeviceInformation info, List<string> pending)
        {
            if (info == null || info.Pairing == null)
            {
                return false;
            }
            try
            {
                var pairing = Wait(info.Pairing.PairAsync(DevicePairingProtectionLevel.Encryption), 30000);
                if (pairing == null)
                {
                    if (pending != null)
                    {
                        InfoStatic(pending, "配对超时");
                    }
                    return false;
                }
                if (pending != null)
                {
                    InfoStatic(pending, "配对结果：" + pairing.Status);
                }
                return pairing.Status == DevicePairingResultStatus.Paired
                    || pairing.Status == DevicePairingResultStatus.AlreadyPaired;
            }
            catch (Exception ex)
            {
                if (pending != null)
                {
                    InfoStatic(pending, "配对异常：" + ex.Message);
                }
                return false;
            }
        }
        #endregion Open

        /// <summary>
        /// Records every service, sorts the known ones into fields and handles their
        /// characteristics per service. It succeeds only when the vendor service and its command
        /// characteristic are present. Afterwards it logs device info, keeps the connection alive
        /// through a GattSession, watches connection status and marks the transport connected. A
        /// false result leaves partial state that the caller releases with Dispose.
        /// </summary>
        bool Initialize(IReadOnlyList<GattDeviceService> services)
        {
            foreach (var s in services)
            {
                gattServices.Add(s);
                if (s.Uuid == VendorServiceUuid)
                {
                    vendorService = s;
                }
                else if (s.Uuid == BatteryServiceUuid)
                {
                    batteryService = s;
                }
                else if (s.Uuid == DeviceInfoUuid)
                {
                    infoService = s;
                }
                else if (s.Uuid == AudioServiceUuid)
                {
                    audioService = s;
                }

                // Characteristics is called for every service, so the per-service cache is filled
                // before the vendor retry below runs.
                var chars = Characteristics(s);
                foreach (var c in chars)
                {
                    if (s.Uuid == VendorServiceUuid)
                    {
                        TakeVendorCharacteristic(c);
                    }
                    else if (s.Uuid == BatteryServiceUuid)
                    {
                        if (c.Uuid == BatteryLevelUuid)
                        {
                            batteryChar = c;
                            Info("电池特征 props=" + c.CharacteristicProperties);
                            // The subscription is attached before the first read, so a
                            // notification that arrives during or after that read is not missed.
                            AttachNotify(c, BatteryLevelUuid);
                            ReadBattery();
                        }
                    }
                    else if (s.Uuid == AudioServiceUuid)
                    {
                        Info("0xFF12 特征 " + c.Uuid + " props=" + c.CharacteristicProperties);
                        if ((c.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0)
                        {
                            AttachNotify(c, c.Uuid);
                        }
                    }
                    else if (s.Uuid == DeviceInfoUuid)
                    {
                        // 设备信息稍后统一读取。
                    }
                    else if ((c.CharacteristicProperties & GattCharacteristicProperties.Read) != 0)
                    {
                        // Readable characteristics of services that are not handled above are read
                        // once and the result is thrown away.
                        TryRead(c);
                    }
                }
            }

            if (vendorService == null)
            {
                Info("缺少厂商服务 0xFFF0");
                return false;
            }
            // A first enumeration of the vendor service can come back without the command
            // characteristic; its cache entry is dropped so the second pass queries the device
            // again instead of reusing the empty list. Characteristics already subscribed in the
            // first pass are skipped, so no notification is attached twice.
            if (commandChar == null)
            {
                Info("厂商特征为空，读完电量后重试一次…");
                // Reading the battery first gives the device one more exchange before the vendor
                // service is enumerated again.
                ReadBattery();
                lock (charCache)
                {
                    charCache.Remove(vendorService);
                }
                foreach (var c in Characteristics(vendorService))
                {
                    bool attached;
                    lock (gate)
                    {
                        // Compared by UUID under gate, because the subscription list is shared
                        // with Dispose.
                        attached = subscribed.Exists(delegate(NotifySubscription x) { return x.Characteristic.Uuid == c.Uuid; });
                    }
                    if (!attached)
                    {
                        TakeVendorCharacteristic(c);
                    }
                }
            }
            if (commandChar == null)
            {
                Info("缺少厂商特征 0783b03e-...，无法读取按键/设置 DPI");
                return false;
            }

            LogDeviceInfo();

            // 通过 GattSession 保持连接
            try
            {
                // MaintainConnection asks Windows to keep the link up while the session exists.
                // Failing to create the session is only logged and does not fail Initialize.
                session = Wait(GattSession.FromDeviceIdAsync(device.BluetoothDeviceId), 5000);
                if (session != null)
                {
                    session.MaintainConnection = true;
                    Info("GattSession 保持连接");
                }
            }
            catch (Exception ex)
            {
                Info("GattSession 失败：" + ex.Message);
            }

            try
            {
                device.ConnectionStatusChanged += OnConnectionStatusChanged;
            }
            catch
            {
                /* ignore */
            }

            // The flap filter is reset and the tick count stamped last, so the 800 ms window in
            // OnConnectionStatusChanged starts from the moment of connection.
            ignoredFirstDisconnect = false;
            connected = true;
            connectedAtTicks = Environment.TickCount;
            Info("已连接 " + DeviceName + " " + AddressText);
            return true;
        }

        /// <summary>
        /// Any vendor characteristic is subscribed when it supports notify or indicate, but only
        /// the one matching VendorCommandUuid becomes commandChar.
        /// </summary>
        void TakeVendorCharacteristic(GattCharacteristic ch)
        {
            Info("0xFFF0 特征 " + ch.Uuid + " props=" + ch.CharacteristicProperties);
            if (ch.Uuid == VendorCommandUuid)
            {
                commandChar = ch;
            }
            if ((ch.CharacteristicProperties & (GattCharacteristicProperties.Notify | GattCharacteristicProperties.Indicate)) != 0)
            {
                AttachNotify(ch, ch.Uuid);
            }
        }

        /// <summary>
        /// 读取 Device Information（厂商/型号/硬件/固件版本）并写入日志。
        /// </summary>
        void LogDeviceInfo()
        {
            // Without the Device Information service nothing is read or logged.
            if (infoService == null)
            {
                return;
            }
            // Each field is read through the cached characteristic list. A missing or unreadable
            // field gives "" and is simply left out of the joined line.
            string mfr = ReadText(infoService, ManufacturerUuid);
            string model = ReadText(infoService, ModelUuid);
            string hw = ReadText(infoService, HardwareUuid);
            string fw = ReadText(infoService, FirmwareUuid);
            StringBuilder sb = new StringBuilder();
            if (mfr.Length > 0)
            {
                sb.Append("厂商 ").Append(mfr);
            }
            if (model.Length > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" / ");
                }
                sb.Append("型号 ").Append(model);
            }
            if (hw.Length > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" / ");
                }
                sb.Append("硬件 ").Append(hw);
            }
            if (fw.Length > 0)
            {
                if (sb.Length > 0)
                {
                    sb.Append(" / ");
                }
                sb.Append("固件 ").Append(fw);
            }
            if (sb.Length > 0)
            {
                Info("设备信息：" + sb);
            }
        }
        #endregion 公开方法

        #region 读写
        /// <summary>
        /// Returns the battery percentage, or -1 when there is no battery characteristic, the read
        /// fails or times out within 4 s, or the first byte is above 100. For example, a reply of
        /// 0x57 gives 87.
        /// </summary>
        public int ReadBattery()
        {
            int p;
            lock (batteryGate)
            {
                GattCharacteristic ch = batteryChar;
                if (ch == null)
                {
                    return -1;
                }
                try
                {
                    GattReadResult r = Wait(ch.ReadValueAsync(BluetoothCacheMode.Uncached), 4000);
                    if (r == null || r.Status != GattCommunicationStatus.Success)
                    {
                        return -1;
                    }
                    byte[] data = ToArray(r.Value);
                    if (data == null || data.Length < 1 || data[0] > 100)
                    {
                        return -1;
                    }
                    p = data[0];
                    lastBattery = p;
                }
                catch (Exception ex)
                {
                    Info("读电量失败：" + ex.Message);
                    return -1;
                }
            }
            // The event is raised outside batteryGate, so a handler that calls ReadBattery again
            // cannot deadlock on the lock.
            RaiseBattery(p);
            return p;
        }

        /// <summary>
        /// Reads the command characteristic uncached. It returns the fourth byte only when the
        /// reply starts with 0x0A 0x03 0x22, for example 0A 03 22 05 gives 5, and -1 otherwise.
        /// </summary>
        public int ReadDpi()
        {
            GattCharacteristic ch = commandChar;
            if (ch == null)
            {
                return -1;
            }
            try
            {
                GattReadResult r = Wait(ch.ReadValueAsync(BluetoothCacheMode.Uncached), 4000);
                if (r == null || r.Status != GattCommunicationStatus.Success)
                {
                    return -1;
                }
                byte[] data = ToArray(r.Value);
                if (data == null)
                {
                    return -1;
                }
                int v;
                if (data.Length >= 4 && data[0] == 0x0A && data[1] == 0x03 && data[2] == 0x22)
                {
                    v = data[3];
                    if (DpiReported != null)
                    {
                        // Exceptions from DpiReported handlers are swallowed so they cannot change
                        // the return value.
                        try { DpiReported(v); } catch { }
                    }
                    return v;
                }
                return -1;
            }
            catch (Exception ex)
            {
                Info("读 DPI 失败：" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// 写 DPI 命令 0x0A 0x03 0x22 raw。特征支持 Write 时带响应写入，否则无响应写入。
        /// </summary>
        public bool WriteDpi(int raw)
        {
            GattCharacteristic ch = commandChar;
            // Fails early when the transport is disposed or marked disconnected, even if the
            // characteristic reference is still set.
            if (ch == null || !Connected)
            {
                return false;
            }
            try
            {
                // The cast keeps only the low 8 bits of raw, so for example 300 is sent as 44.
                byte[] payload = new byte[] { 0x0A, 0x03, 0x22, (byte)raw };
                GattWriteOption option =
                    (ch.CharacteristicProperties & GattCharacteristicProperties.Write) != 0
                        ? GattWriteOption.WriteWithResponse
                        : GattWriteOption.WriteWithoutResponse;
                IAsyncOperation<GattCommunicationStatus> op = ch.WriteValueAsync(ToBuffer(payload), option);
                GattCommunicationStatus status = default(GattCommunicationStatus);
                // On timeout the result is false and the log shows "timeout" rather than a status.
                bool finished = TryWaitStatus(op, 5000, out status);
                Info("写 DPI raw=" + raw + " (" + option + ") → " + (finished ? status.ToString() : "timeout"));
                return finished && status == GattCommunicationStatus.Success;
            }
            catch (Exception ex)
            {
                Info("写 DPI 异常：" + ex.Message);
                return false;
            }
        }
        #endregion 读写

        #region 通知
        /// <summary>
        /// Subscribes to notifications from a characteristic, preferring Notify over Indicate when
        /// both are offered. The source UUID is fixed into the handler and decides whether the data
        /// updates the battery or is passed to Report. A subscription is only recorded when the
        /// descriptor write succeeds.
        /// </summary>
        void AttachNotify(GattCharacteristic ch, Guid source)
        {
            try
            {
                GattClientCharacteristicConfigurationDescriptorValue descriptor;
                if ((ch.CharacteristicProperties & GattCharacteristicProperties.Notify) != 0)
                {
                    descriptor = GattClientCharacteristicConfigurationDescriptorValue.Notify;
                }
                else if ((ch.CharacteristicProperties & GattCharacteristicProperties.Indicate) != 0)
                {
                    descriptor = GattClientCharacteristicConfigurationDescriptorValue.Indicate;
                }
                else
                {
                    Info("特征不支持 Notify：" + source);
                    return;
                }

                TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> handler =
                    delegate(GattCharacteristic sender, GattValueChangedEventArgs e)
                    {
                        // Notifications that arrive after Dispose starts are dropped.
                        if (disposed)
                        {
                            return;
                        }
                        byte[] data = ToArray(e.CharacteristicValue);
                        if (data == null || data.Length == 0)
                        {
                            return;
                        }
                        if (source == BatteryLevelUuid)
                        {
                            // Battery values above 100 are ignored without raising any event.
                            if (data[0] <= 100)
                            {
                                lastBattery = data[0];
                                RaiseBattery(LastBattery);
                            }
                            return;
                        }
                        Action<byte[], Guid> r = Report;
                        if (r != null)
                        {
                            try
                            {
                                r(data, source);
                            }
                            catch (Exception ex)
                            {
                                Info("Report 处理异常：" + ex.Message);
                            }
                        }
                    };
                // The handler is attached before the descriptor write, so notifications sent right
                // after the device enables them still reach it.
                ch.ValueChanged += handler;
                IAsyncOperation<GattCommunicationStatus> op = ch.WriteClientCharacteristicConfigurationDescriptorAsync(descriptor);
                GattCommunicationStatus status = default(GattCommunicationStatus);
                bool finished = TryWaitStatus(op, 8000, out status);
                Info("订阅 " + ShortUuid(source) + " → " + (finished ? status.ToString() : "timeout"));
                if (finished && status == GattCommunicationStatus.Success)
                {
                    NotifySubscription s = new NotifySubscription();
                    s.Characteristic = ch;
                    s.Handler = handler;
                    lock (gate)
                    {
                        subscribed.Add(s);
                    }
                }
                else
                {
                    try
                    {
                        // On timeout or a failed descriptor write, the handler is removed so an
                        // unrecorded subscription cannot keep delivering data.
                        ch.ValueChanged -= handler;
                    }
                    catch { /* ignore */ }
                }
            }
            catch (Exception ex)
            {
                Info("订阅 " + ShortUuid(source) + " 失败：" + ex.Message);
            }
        }

        /// <summary>
        /// A Connected status sets connected back to true without any event. A disconnect within
        /// 800 ms of connecting is ignored once. Any later disconnect clears connected and raises
        /// Disconnected, unless the transport has been disposed.
        /// </summary>
        void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
        {
            bool online;
            try
            {
                online = sender.ConnectionStatus == BluetoothConnectionStatus.Connected;
            }
            catch
            {
                return;
            }
            if (online)
            {
                connected = true;
                return;
            }
            // The tick difference is computed with unchecked int arithmetic, so it stays correct
            // across Environment.TickCount wrapping.
            if (!ignoredFirstDisconnect && Environment.TickCount - connectedAtTicks < 800)
            {
                ignoredFirstDisconnect = true;
                Info("忽略首次断开抖动事件");
                return;
            }
            if (disposed)
            {
                return;
            }
            connected = false;
            Action<string> cb = Disconnected;
            if (cb != null)
            {
                try
                {
                    cb("设备已断开");
                }
                catch
                {
                    /* ignore */
                }
            }
        }
        #endregion 通知

        #region 辅助
        /// <summary>
        /// Returns true when the adapter address cannot be determined, so no entry is filtered out
        /// in that case. It returns false for an entry with no id.
        /// </summary>
        static bool IsCurrentRadio(DeviceInformation info)
        {
            string localRadio = LocalRadioText();
            if (string.IsNullOrEmpty(localRadio))
            {
                return true;
            }
            if (info == null || string.IsNullOrEmpty(info.Id))
            {
                return false;
            }
            return info.Id.ToLowerInvariant().IndexOf(localRadio, StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Takes the 17 characters after the last '-' in a device id and parses them as a MAC. For
        /// example, "…-aa:bb:cc:dd:ee:ff" yields 0xAABBCCDDEEFF. Anything after those 17 characters
        /// is ignored.
        /// </summary>
        static bool TryParseAddress(string id, out ulong address)
        {
            address = 0;
            if (string.IsNullOrEmpty(id))
            {
                return false;
            }
            int i = id.LastIndexOf('-');
            // The 17-character substring starting after the dash needs i + 1 + 17 characters in
            // the id. Shorter ids are rejected here instead of letting Substring throw.
            if (i < 0 || i + 18 > id.Length)
            {
                return false;
            }
            return TryParseMac(id.Substring(i + 1, 17), out address);
        }

        /// <summary>
        /// Accepts exactly six colon-separated two-digit hex groups, with surrounding whitespace
        /// trimmed. An all-zero address is rejected as not an address.
        /// </summary>
        static bool TryParseMac(string text, out ulong address)
        {
            address = 0;
            string[] parts = text.Trim().Split(':');
            if (parts.Length != 6)
            {
                return false;
            }
            foreach (string part in parts)
            {
                if (part.Length != 2)
                {
                    return false;
                }
                if (!Uri.IsHexDigit(part[0]) || !Uri.IsHexDigit(part[1]))
                {
                    return false;
                }
                // Each group is shifted in from the right, so "01:02:03:04:05:06" becomes
                // 0x010203040506.
                address = (address << 8) | Convert.ToUInt64(part, 16);
            }
            return address != 0;
        }

        /// <summary>
        /// Prints the low 48 bits as six upper-case hex bytes, most significant first. For example,
        /// 0x010203040506 gives "01:02:03:04:05:06". Higher bits are ignored.
        /// </summary>
        public static string FormatAddress(ulong address)
        {
            StringBuilder sb = new StringBuilder();
            for (int i = 5; i >= 0; i--)
            {
                if (sb.Length > 0)
                {
                    sb.Append(':');
                }
                sb.Append(((address >> (i * 8)) & 0xFF).ToString("X2"));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Adds the message to the capped history under gate, then sends it to StaticLog and Log
        /// outside the lock. Handler exceptions are swallowed so logging never interrupts the
        /// connection code.
        /// </summary>
        void Info(string message)
        {
            lock (gate)
            {
                history.Add(message);
                if (history.Count > LogHistory)
                {
                    history.RemoveAt(0);
                }
            }
            Action<string> c = StaticLog;
            if (c != null)
            {
                try
                {
                    c(message);
                }
                catch
                {
                }
            }
            Action<string> cb = Log;
            if (cb != null)
            {
                try
                {
                    cb(message);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>写入 pending 日志缓冲（构造实例时转入历史），并转发给 StaticLog。</summary>
        static void InfoStatic(List<string> pending, string message)
        {
            // Applies the same LogHistory cap as the instance history, so at most 60 pending lines
            // reach the constructor.
            if (pending != null)
            {
                pending.Add(message);
                if (pending.Count > LogHistory)
                {
                    pending.RemoveAt(0);
                }
            }
            Action<string> c = StaticLog;
            if (c != null)
            {
                try
                {
                    c(message);
                }
                catch
                {
                }
            }
        }

        /// <summary>把积累的日志推送给 Log 订阅者，并清空历史。</summary>
        public void FlushLog()
        {
            // The history is copied and cleared under gate, and the callbacks run outside the
            // lock. If no Log handler is attached, the cleared lines are dropped.
            List<string> items;
            lock (gate)
            {
                items = new List<string>(history);
                history.Clear();
            }
            Action<string> cb = Log;
            if (cb == null)
            {
                return;
            }
            foreach (string line in items)
            {
                try
                {
                    cb(line);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// Returns the cached list when one exists, even an empty list left by a failed
        /// enumeration. Otherwise it enumerates uncached and caches the result, which is empty on
        /// failure or exception.
        /// </summary>
        List<GattCharacteristic> Characteristics(GattDeviceService service)
        {
            lock (charCache)
            {
                List<GattCharacteristic> cached;
                if (charCache.TryGetValue(service, out cached))
                {
                    return cached;
                }
            }
            List<GattCharacteristic> list = new List<GattCharacteristic>();
            try
            {
                // 超时或 AccessDenied 时重试几次再报错。
                GattCharacteristicsResult result = null;
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    result = Wait(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached), 8000);
                    // Only a timeout, meaning a null result, or AccessDenied leads to another try.
                    // Success and every other status stop the loop at once. That allows at most 5
                    // tries of up to 8 s each, with 200 ms between them.
                    if ((result != null && result.Status == GattCommunicationStatus.Success && result.Characteristics != null)
                        || (result != null && result.Status != GattCommunicationStatus.AccessDenied))
                    {
                        break;
                    }
                    Info("枚举 " + ShortUuid(service.Uuid) + " 暂时 "
                        + (result == null ? "timeout" : result.Status.ToString())
                        + "，200ms 后重试（" + (attempt + 1) + "/5）");
                    Thread.Sleep(200);
                }
                if (result == null || result.Status != GattCommunicationStatus.Success || result.Characteristics == null)
                {
                    Info("枚举特征失败：" + ShortUuid(service.Uuid) + " → "
                        + (result == null ? "timeout" : result.Status.ToString()));
                    lock (charCache)
                    {
                        // The failure is cached as an empty list, so later calls for this service
                        // skip enumeration until the entry is removed.
                        charCache[service] = list;
                    }
                    return list;
                }
                foreach (var c in result.Characteristics)
                {
                    list.Add(c);
                }
            }
            catch (Exception ex)
            {
                Info("枚举特征异常：" + ex.Message);
            }
            lock (charCache)
            {
                charCache[service] = list;
            }
            return list;
        }

        /// <summary>
        /// Returns the UTF-8 text of the first characteristic with the given UUID, with trailing
        /// NUL bytes and spaces removed. It returns "" when the characteristic is missing,
        /// unreadable or empty.
        /// </summary>
        string ReadText(GattDeviceService service, Guid uuid)
        {
            foreach (var ch in Characteristics(service))
            {
                if (ch.Uuid == uuid)
                {
                    byte[] data = TryRead(ch);
                    if (data == null || data.Length == 0)
                    {
                        return "";
                    }
                    return Encoding.UTF8.GetString(data).TrimEnd('\0', ' ');
                }
            }
            return "";
        }

        /// <summary>
        /// Uncached read with a 3 s limit. It returns null on timeout, on a failure status or on
        /// any exception.
        /// </summary>
        byte[] TryRead(GattCharacteristic ch)
        {
            try
            {
                GattReadResult r = Wait(ch.ReadValueAsync(BluetoothCacheMode.Uncached), 3000);
                if (r == null || r.Status != GattCommunicationStatus.Success)
                {
                    return null;
                }
                return ToArray(r.Value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Restores the connected state and restarts the 800 ms window, so the next early
        /// disconnect is ignored once again. It does nothing after Dispose.
        /// </summary>
        public void MarkConnected()
        {
            if (device == null || disposed)
            {
                return;
            }
            connected = true;
            ignoredFirstDisconnect = false;
            connectedAtTicks = Environment.TickCount;
        }

        void RaiseBattery(int percent)
        {
            Action<int> cb = BatteryChanged;
            if (cb != null)
            {
                try
                {
                    cb(percent);
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// Standard UUIDs built on the Bluetooth base UUID are shown as their 16-bit short id, for
        /// example 0000180f-… becomes "0x180F". Other UUIDs are printed in full.
        /// </summary>
        static string ShortUuid(Guid uuid)
        {
            string text = uuid.ToString();
            if (text.StartsWith("0000") && text.EndsWith("-0000-1000-8000-00805f9b34fb"))
            {
                return "0x" + text.Substring(4, 4).ToUpperInvariant();
            }
            return text;
        }

        /// <summary>
        /// Space-separated upper-case hex, for example { 1, 171 } gives "01 AB". A null array gives
        /// "(null)".
        /// </summary>
        static string Hex(byte[] data)
        {
            if (data == null)
            {
                return "(null)";
            }
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(data[i].ToString("X2"));
            }
            return sb.ToString();
        }

        static IBuffer ToBuffer(byte[] data)
        {
            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);
            return writer.DetachBuffer();
        }

        /// <summary>
        /// Copies the whole buffer into a new array. A null buffer gives null, and an empty buffer
        /// gives an empty array.
        /// </summary>
        static byte[] ToArray(IBuffer buffer)
        {
            if (buffer == null)
            {
                return null;
            }
            DataReader reader = DataReader.FromBuffer(buffer);
            byte[] data = new byte[buffer.Length];
            reader.ReadBytes(data);
            return data;
        }

        /// <summary>
        /// Returns whether the operation finished within the timeout, and reports the status
        /// separately, so a timeout cannot be mistaken for a real status value. The status defaults
        /// to Unreachable on any failure. Unlike Wait, it does not cancel the operation on timeout.
        /// </summary>
        static bool TryWaitStatus(IAsyncOperation<GattCommunicationStatus> operation, int timeoutMs, out GattCommunicationStatus status)
        {
            status = GattCommunicationStatus.Unreachable;
            if (operation == null)
            {
                return false;
            }
            try
            {
                var task = operation.AsTask();
                if (!task.Wait(timeoutMs))
                {
                    return false;
                }
                status = task.Result;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Blocks until the operation completes or the timeout passes. It returns default(T), which
        /// is null for the reference types used here, on null input, timeout or fault. On timeout
        /// it also cancels the operation and watches the task for a later fault.
        /// </summary>
        static T Wait<T>(IAsyncOperation<T> operation, int timeoutMs)
        {
            if (operation == null)
            {
                return default(T);
            }
            try
            {
                var task = operation.AsTask();
                if (!task.Wait(timeoutMs))
                {
                    try
                    {
                        operation.Cancel();
                    }
                    catch
                    {
                        /* ignore */
                    }
                    ObserveFault(task);
                    return default(T);
                }
                return task.Result;
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>观察超时任务的故障，避免出现未观察的任务异常。</summary>
        static void ObserveFault(System.Threading.Tasks.Task task)
        {
            if (task == null)
            {
                return;
            }
            try
            {
                // The continuation only reads the Exception property, which marks the fault as
                // observed. It runs only if the task faults.
                task.ContinueWith(delegate(System.Threading.Tasks.Task t)
                {
                    GC.KeepAlive(t.Exception);
                }, System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            }
            catch
            {
                /* ignore */
            }
        }
        #endregion 辅助

        #region 释放
        /// <summary>
        /// A repeated call returns at once. It first unhooks each notification handler and tries to
        /// turn notifications off, allowing 800 ms each. It then releases all services, clears the
        /// cached references, detaches the status handler, and finally disposes the session and
        /// then the device.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            // The flags are set before any cleanup, so notification and status callbacks that
            // arrive during the teardown return early.
            connected = false;

            List<NotifySubscription> subs;
            lock (gate)
            {
                subs = new List<NotifySubscription>(subscribed);
                // The list is copied and cleared under gate, so the slower descriptor writes below
                // run without holding the lock.
                subscribed.Clear();
            }
            foreach (var sub in subs)
            {
                try
                {
                    sub.Characteristic.ValueChanged -= sub.Handler;
                }
                catch
                {
                    /* ignore */
                }
                try
                {
                    GattCommunicationStatus status;
                    bool finished = TryWaitStatus(sub.Characteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.None), 800, out status);
                    Info("退订 " + ShortUuid(sub.Characteristic.Uuid) + " → " + (finished ? status.ToString() : "timeout"));
                }
                catch
                {
                    /* ignore */
                }
            }

            // 先释放 GATT 服务，再释放 Session 和设备
            List<GattDeviceService> services = new List<GattDeviceService>(gattServices);
            gattServices.Clear();
            foreach (var s in services)
            {
                try
                {
                    s.Dispose();
                }
                catch
                {
                    /* ignore */
                }
            }
            vendorService = null;
            batteryService = null;
            infoService = null;
            audioService = null;
            commandChar = null;
            batteryChar = null;

            try
            {
                if (device != null)
                {
                    device.ConnectionStatusChanged -= OnConnectionStatusChanged;
                }
            }
            catch
            {
                /* ignore */
            }

            BluetoothLEDevice d = device;
            GattSession sess = session;
            // The fields are cleared before disposal, so MarkConnected and other code that reads
            // device see null from this point on.
            device = null;
            session = null;
            try
            {
                if (sess != null)
                {
                    sess.Dispose();
                }
            }
            catch
            {
                /* ignore */
            }
            try
            {
                if (d != null)
                {
                    d.Dispose();
                }
            }
            catch
            {
                /* ignore */
            }
        }

        #region 私有类
        /// <summary>
        /// Stores the exact delegate instance that was attached, because removing a handler from
        /// ValueChanged needs that same instance.
        /// </summary>
        sealed class NotifySubscription
        {
            public GattCharacteristic Characteristic;
            public TypedEventHandler<GattCharacteristic, GattValueChangedEventArgs> Handler;
        }
        #endregion 私有类
        #endregion 释放
    }
}
