using HidSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace SimHubDaltaNix
{
    // Wire protocol of the DaltaNix: report ID 0, followed by a command byte and its data.
    internal static class DaltaNixProtocol
    {
        public const int VendorId = 0x04D8;
        public const int ProductId = 0x8AB1;

        // Only this firmware version is driven by the plugin.
        public const byte RequiredFirmwareVersion = 1;

        /// <summary>
        /// Maps an LED index to its bit in a 16-bit mask. LEDs 0 to 7 run from bit 7 down to bit 0,
        /// and LEDs 8 to 15 run from bit 8 up to bit 15, so LED 9 is 0x0200.
        /// </summary>
        public static readonly ushort[] LedBits =
        {
            0x0080, 0x0040, 0x0020, 0x0010, 0x0008, 0x0004, 0x0002, 0x0001,
            0x0100, 0x0200, 0x0400, 0x0800, 0x1000, 0x2000, 0x4000, 0x8000
        };

        public const int LedCount = 16;
        public const ushort AllLeds = 0xFFFF;

        public const byte CmdSetBrightness = 0;
        public const byte CmdSetLedsAndBlinking = 1;
        public const byte CmdReadVersion = 2;

        public const int MaxBrightness = 255;
        public const int DefaultBrightness = 128;
    }

    // The complete visual state of a DaltaNix, sent in a single 0x01 report.
    internal sealed class DaltaNixFrame : IEquatable<DaltaNixFrame>
    {
        public ushort Leds;
        public ushort BlinkSlow;
        public ushort BlinkNormal;
        public ushort BlinkFast;

        public static DaltaNixFrame Blank() => new DaltaNixFrame();

        public static DaltaNixFrame AllOn() => new DaltaNixFrame { Leds = DaltaNixProtocol.AllLeds };

        /// <summary>
        /// led must be 0 to LedCount - 1; any other value throws IndexOutOfRangeException.
        /// </summary>
        public static DaltaNixFrame Test(int led) => new DaltaNixFrame { Leds = DaltaNixProtocol.LedBits[led] };

        /// <summary>
        /// Returns false for null, so the first frame after Open is always written while lastSent
        /// is still null.
        /// </summary>
        public bool Equals(DaltaNixFrame other) =>
            other != null &&
            Leds == other.Leds && BlinkSlow == other.BlinkSlow &&
            BlinkNormal == other.BlinkNormal && BlinkFast == other.BlinkFast;

        public override bool Equals(object obj) => Equals(obj as DaltaNixFrame);

        public override int GetHashCode() => Leds ^ (BlinkSlow << 4) ^ (BlinkNormal << 8) ^ (BlinkFast << 12);
    }

    // One physical DaltaNix. All HID output after the firmware query is performed on a dedicated
    // writer thread, so the telemetry thread never blocks on a slow or faulty peripheral.
    internal sealed class DaltaNixDevice : IDisposable
    {
        private readonly HidDevice hidDevice;
        private HidStream stream;
        private readonly object sync = new object();

        private readonly AutoResetEvent signal = new AutoResetEvent(false);

        private Thread worker;
        private volatile bool running;
        private int reportLength;

        /// <summary>
        /// Latest value wins. A newer QueueFrame or QueueBrightness overwrites a value the writer
        /// has not taken yet.
        /// </summary>
        private DaltaNixFrame pendingFrame;
        private int? pendingBrightness;
        /// <summary>
        /// Keeps a reference to the last written frame. A frame changed after queuing would compare
        /// equal to itself and not be resent.
        /// </summary>
        private DaltaNixFrame lastSent;

        public DaltaNixDevice(HidDevice hidDevice)
        {
            this.hidDevice = hidDevice;
            DevicePath = hidDevice.DevicePath;
            SerialNumber = ReadSerial(hidDevice);
        }

        public string DevicePath { get; }
        public string SerialNumber { get; }

        // -1 until the device answers the version query.
        public int FirmwareVersion { get; private set; } = -1;

        public bool FirmwareOk => FirmwareVersion == DaltaNixProtocol.RequiredFirmwareVersion;

        // Raised on the writer thread if a HID write fails.
        public event Action<DaltaNixDevice> Faulted;

        public bool Open()
        {
            if (!hidDevice.TryOpen(out stream))
                return false;

            // Avoid an indefinite HID wait. A fault is reported like an unplugged device.
            stream.ReadTimeout = 300;
            stream.WriteTimeout = 500;

            // A frame report is 10 bytes: the report ID, the command and eight data bytes. The
            // buffer is never shorter than that.
            reportLength = Math.Max(hidDevice.GetMaxOutputReportLength(), 10);
            // Runs on the calling thread before the writer exists, so the stream has one user
            // here. On a silent device this takes several attempts of up to 600 ms each.
            FirmwareVersion = QueryFirmwareVersion();

            running = true;
            worker = new Thread(WriterLoop) { IsBackground = true, Name = "DaltaNix writer " + SerialNumber };
            worker.Start();
            return true;
        }

        /// <summary>
        /// Callable from any thread. It waits only on the short sync lock, never on HID I/O.
        /// Once another thread has disposed the device, the value is dropped.
        /// </summary>
        public void QueueFrame(DaltaNixFrame frame)
        {
            lock (sync) pendingFrame = frame;
            try { signal.Set(); } catch (ObjectDisposedException) { }
        }

        public void QueueBrightness(int level)
        {
            lock (sync) pendingBrightness = level;
            try { signal.Set(); } catch (ObjectDisposedException) { }
        }

        // Reads the firmware version report (0x02). Must be called before the writer thread starts.
        private int QueryFirmwareVersion()
        {
            // At least 3 bytes, because the reply is read as report ID, command echo and version.
            var input = new byte[Math.Max(hidDevice.GetMaxInputReportLength(), 3)];
            // Each attempt resends the query. A read timeout ends the attempt early, while an
            // IOException gives up at once.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    Write(new byte[] { DaltaNixProtocol.CmdReadVersion });
                    var deadline = DateTime.UtcNow.AddMilliseconds(600);
                    while (DateTime.UtcNow < deadline)
                    {
                        // Short reads are ignored and the read is repeated until the deadline.
                        if (stream.Read(input, 0, input.Length) < 3)
                            continue;

                        // Unrelated reports are skipped within the deadline.
                        if (input[1] == DaltaNixProtocol.CmdReadVersion)
                            return input[2];
                    }
                }
                catch (TimeoutException)
                {
                }
                catch (System.IO.IOException ex)
                {
                    SimHub.Logging.Current.Warn("DaltaNix " + SerialNumber + ": firmware query failed: " + ex.Message);
                    return -1;
                }
            }

            return -1;
        }

        private void WriterLoop()
        {
            while (running)
            {
                // The timeout lets the loop see running == false within a second even without a
                // signal.
                signal.WaitOne(1000);
                if (!running) break;

                DaltaNixFrame frame;
                int? brightness;
                // Both slots are taken and cleared together, so each queued value is written at
                // most once.
                lock (sync)
                {
                    frame = pendingFrame;
                    pendingFrame = null;
                    brightness = pendingBrightness;
                    pendingBrightness = null;
                }

                try
                {
                    // A DaltaNix with unsupported firmware is left untouched.
                    if (!FirmwareOk)
                        continue;

                    // Brightness is sent before a frame taken in the same wake-up.
                    if (brightness != null)
                        WriteBrightness(brightness.Value);

                    // Identical frames are skipped.
                    if (frame != null && !frame.Equals(lastSent))
                        WriteFrame(frame);
                }
                catch (Exception ex) when (ex is System.IO.IOException || ex is TimeoutException || ex is ObjectDisposedException)
                {
                    // Write errors while Dispose is stopping the thread are expected and are not
                    // reported as faults.
                    if (!running)
                        break;

                    SimHub.Logging.Current.Warn("DaltaNix " + SerialNumber + ": write failed: " + ex.Message);
                    // Cleared before Faulted is raised, so a later Dispose skips the blanking
                    // write.
                    running = false;
                    Faulted?.Invoke(this);
                    break;
                }
            }
        }

        private void WriteBrightness(int level)
        {
            // Clamped to 0-255: 300 becomes 255 and -5 becomes 0.
            var clamped = (byte)Math.Max(0, Math.Min(DaltaNixProtocol.MaxBrightness, level));
            Write(new byte[] { DaltaNixProtocol.CmdSetBrightness, clamped });
        }

        private void WriteFrame(DaltaNixFrame frame)
        {
            // Each mask goes out low byte first, so Leds 0x0180 is sent as 0x80, 0x01.
            Write(new byte[]
            {
                DaltaNixProtocol.CmdSetLedsAndBlinking,
                (byte)frame.Leds, (byte)(frame.Leds >> 8),
                (byte)frame.BlinkSlow, (byte)(frame.BlinkSlow >> 8),
                (byte)frame.BlinkNormal, (byte)(frame.BlinkNormal >> 8),
                (byte)frame.BlinkFast, (byte)(frame.BlinkFast >> 8)
            });

            lastSent = frame;
        }

        // Prefixes the payload with report ID 0, padded to the device output report length.
        private void Write(IList<byte> payload)
        {
            var report = new byte[reportLength];
            report[0] = 0;
            // Payload bytes beyond reportLength - 1 are dropped, and the unused tail stays zero.
            for (var i = 0; i < payload.Count && i + 1 < report.Length; i++)
                report[i + 1] = payload[i];

            stream.Write(report);
        }

        private static string ReadSerial(HidDevice device)
        {
            try
            {
                var serial = device.GetSerialNumber();
                if (!string.IsNullOrWhiteSpace(serial))
                    return serial.Trim();
            }
            catch (Exception)
            {
                // The device path still identifies the device.
            }

            // SerialNumber can therefore equal the device path. Two devices can share a serial, so
            // FindAll returns an array.
            return device.DevicePath;
        }

        public void Dispose()
        {
            // Captured before clearing. A device that faulted or never started its writer has
            // running false and gets no blanking write.
            var wasRunning = running;
            running = false;
            signal.Set();
            // worker is null when Open returned before starting it.
            worker?.Join(1000);

            // Put the DaltaNix into a known dark state before releasing the stream.
            if (wasRunning && FirmwareOk)
            {
                try { WriteFrame(DaltaNixFrame.Blank()); }
                catch (Exception) { }
            }

            try { stream?.Dispose(); } catch (Exception) { }
            signal.Dispose();
        }
    }

    // Owns every DaltaNix visible on the system. Runs enumeration sweeps on a timer thread
    // so the SimHub UI thread never waits on device rescans.
    internal sealed class DaltaNixDeviceManager : IDisposable
    {
        private readonly object sync = new object();
        // Serializes rescans.
        private readonly object rescanLock = new object();
        /// <summary>
        /// Keyed by DevicePath, case-insensitive.
        /// </summary>
        private readonly Dictionary<string, DaltaNixDevice> devices = new Dictionary<string, DaltaNixDevice>(StringComparer.OrdinalIgnoreCase);
        private readonly Timer rescanTimer;
        private volatile bool disposed;

        public event Action<DaltaNixDevice> DeviceConnected;
        public event Action<DaltaNixDevice> DeviceDisconnected;

        public DaltaNixDeviceManager()
        {
            // Created disarmed. It fires only as a one-shot armed by ScheduleRescan.
            rescanTimer = new Timer(_ => Rescan(), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Start()
        {
            DeviceList.Local.Changed += OnDeviceListChanged;
            ScheduleRescan(0);
        }

        public DaltaNixDevice[] Devices
        {
            get
            {
                lock (sync)
                    return devices.Values.ToArray();
            }
        }

        public DaltaNixDevice[] FindAll(string serialNumber)
        {
            lock (sync)
                return devices.Values.Where(d => string.Equals(d.SerialNumber, serialNumber, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private void ScheduleRescan(int delayMs)
        {
            if (!disposed)
            {
                try
                {
                    // Re-arming moves the due time, so calls within the delay push the rescan back
                    // instead of adding more.
                    rescanTimer.Change(delayMs, Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                    // Device callbacks can still be in flight when the plugin is disposed.
                }
            }
        }

        private void OnDeviceListChanged(object sender, DeviceListChangedEventArgs e)
        {
            // Bursts of device list changes collapse into one rescan.
            ScheduleRescan(300);
        }

        private void Rescan()
        {
            // A one-shot timer can be re-armed while its callback is still running, so two sweeps
            // could otherwise overlap.
            lock (rescanLock)
            {
                RescanCore();
            }
        }

        private void RescanCore()
        {
            if (disposed)
                return;

            List<HidDevice> present;
            try
            {
                present = DeviceList.Local.GetHidDevices(DaltaNixProtocol.VendorId, DaltaNixProtocol.ProductId).ToList();
            }
            catch (Exception ex)
            {
                SimHub.Logging.Current.Error("DaltaNix: device enumeration failed", ex);
                return;
            }

            var presentPaths = new HashSet<string>(present.Select(d => d.DevicePath), StringComparer.OrdinalIgnoreCase);

            List<DaltaNixDevice> removed;
            List<HidDevice> added;
            lock (sync)
            {
                // Entries are removed here under the lock, so a fault handler running concurrently
                // finds nothing to remove and raises no second disconnect.
                removed = devices.Values.Where(d => !presentPaths.Contains(d.DevicePath)).ToList();
                foreach (var device in removed)
                    devices.Remove(device.DevicePath);

                // Devices are only collected here. Opening happens outside the lock, because Open
                // waits on the firmware query.
                added = present.Where(d => !devices.ContainsKey(d.DevicePath)).ToList();
            }

            // Notifications and device setup run outside the lock.
            foreach (var device in removed)
            {
                // Disposed before the event, so handlers receive a device that no longer writes.
                device.Dispose();
                SimHub.Logging.Current.Info("DaltaNix disconnected: " + device.SerialNumber);
                DeviceDisconnected?.Invoke(device);
            }

            foreach (var hidDevice in added)
            {
                var device = new DaltaNixDevice(hidDevice);
                if (!device.Open())
                {
                    SimHub.Logging.Current.Warn("DaltaNix: unable to open " + hidDevice.DevicePath);
                    device.Dispose();
                    continue;
                }

                device.Faulted += OnDeviceFaulted;

                lock (sync)
                {
                    // Plugin end could have occurred while the device was opened.
                    if (disposed)
                    {
                        device.Dispose();
                        // Returning also skips the remaining added devices, none of which has been
                        // opened yet.
                        return;
                    }

                    devices[device.DevicePath] = device;
                }

                SimHub.Logging.Current.Info("DaltaNix connected: " + device.SerialNumber
                    + ", firmware " + device.FirmwareVersion);

                DeviceConnected?.Invoke(device);
            }
        }

        private void OnDeviceFaulted(DaltaNixDevice device)
        {
            bool removed;
            // Remove returns false when a rescan or Dispose already took the device out, so
            // DeviceDisconnected is raised once per device.
            lock (sync)
                removed = devices.Remove(device.DevicePath);

            if (removed)
            {
                // The fault is raised from the dying writer thread; the join stays off it.
                ThreadPool.QueueUserWorkItem(_ => device.Dispose());
                DeviceDisconnected?.Invoke(device);
            }

            // The device may still be present; a later sweep picks it up again.
            ScheduleRescan(1000);
        }

        public void Dispose()
        {
            // Set first, so a running sweep stops before adding devices and ScheduleRescan no
            // longer arms the timer.
            disposed = true;
            DeviceList.Local.Changed -= OnDeviceListChanged;
            rescanTimer.Dispose();

            DaltaNixDevice[] all;
            lock (sync)
            {
                all = devices.Values.ToArray();
                devices.Clear();
            }

            // Disposed outside sync. Each Dispose can join its writer for up to a second, and a
            // faulting writer's handler needs sync.
            foreach (var device in all)
                device.Dispose();
        }
    }
}
