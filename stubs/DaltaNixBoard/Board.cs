// Stand-in for the DaltaNix LED board (a USB HID device): a HidSharp device whose stream acts as
// the board's firmware, and a device list that can stand in for HidSharp's DeviceList.Local.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HidSharp;

namespace DaltaNixBoard
{
    /// <summary>One board: vendor 0x04D8, product 0x8AB1, with the firmware version it answers.</summary>
    public class Board : HidDevice
    {
        private readonly string serialNumber;
        private readonly List<byte[]> reports = new List<byte[]>();

        /// <param name="firmwareVersion">The version the firmware reports, or null for firmware that never answers.</param>
        public Board(string serialNumber, string devicePath, byte? firmwareVersion = 1)
        {
            this.serialNumber = serialNumber;
            DevicePath = devicePath;
            FirmwareVersion = firmwareVersion;
        }

        public byte? FirmwareVersion { get; }
        /// <summary>While set, every write fails as it does on an unplugged board.</summary>
        public bool FailWrites { get; set; }
        public int Brightness { get; private set; } = -1;
        public ushort Leds { get; private set; }
        public ushort BlinkSlow { get; private set; }
        public ushort BlinkNormal { get; private set; }
        public ushort BlinkFast { get; private set; }

        /// <summary>Every output report received, report id included.</summary>
        public byte[][] Reports
        {
            get { lock (reports) return reports.ToArray(); }
        }

        /// <summary>Waits until at least count reports have arrived; false when the timeout passes first.</summary>
        public bool WaitForReports(int count, int timeoutMs = 5000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (reports)
            {
                while (reports.Count < count)
                {
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(reports, left))
                        return reports.Count >= count;
                }
                return true;
            }
        }

        /// <summary>Runs one output report through the firmware; returns the reply to the version query, if any.</summary>
        internal byte[] Receive(byte[] report)
        {
            if (FailWrites)
                throw new IOException("The device is not connected.");
            byte[] reply = null;
            // report[0] is the report id, report[1] the command, then its data.
            switch (report[1])
            {
                case 0: Brightness = report[2]; break;
                case 1:
                    Leds = Mask(report, 2);
                    BlinkSlow = Mask(report, 4);
                    BlinkNormal = Mask(report, 6);
                    BlinkFast = Mask(report, 8);
                    break;
                case 2:
                    if (FirmwareVersion != null)
                        reply = new byte[] { 0, 2, FirmwareVersion.Value };
                    break;
            }
            lock (reports)
            {
                reports.Add(report);
                Monitor.PulseAll(reports);
            }
            return reply;
        }

        private static ushort Mask(byte[] report, int offset) => (ushort)(report[offset] | report[offset + 1] << 8);

        public override string DevicePath { get; }
        public override int VendorID => 0x04D8;
        public override int ProductID => 0x8AB1;
        public override int ReleaseNumberBcd => 0x0100;
        public override string GetFileSystemName() => DevicePath;
        public override string GetSerialNumber(GetStringFlags flags) => serialNumber;
        public override int GetMaxInputReportLength() => 65;
        public override int GetMaxOutputReportLength() => 65;
        public override int GetMaxFeatureReportLength() => 0;
        protected override DeviceStream OpenDeviceDirectly(OpenConfiguration openConfig) => new BoardStream(this);
    }

    /// <summary>The open board: each write goes to the firmware, and reads return its replies.</summary>
    public class BoardStream : HidStream
    {
        private readonly Board board;
        private readonly Queue<byte[]> replies = new Queue<byte[]>();

        public BoardStream(Board board) : base(board) => this.board = board;

        public override int ReadTimeout { get; set; } = Timeout.Infinite;
        public override int WriteTimeout { get; set; } = Timeout.Infinite;

        public override void Write(byte[] buffer, int offset, int count)
        {
            var reply = board.Receive(buffer.Skip(offset).Take(count).ToArray());
            if (reply == null)
                return;
            // Wakes a waiting Read only when there is a reply for it to take.
            lock (replies)
            {
                replies.Enqueue(reply);
                Monitor.PulseAll(replies);
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (replies)
            {
                // Silent firmware leaves the queue empty, so the read times out as on the device.
                if (replies.Count == 0 && !Monitor.Wait(replies, ReadTimeout))
                    throw new TimeoutException();
                var reply = replies.Dequeue();
                var length = Math.Min(count, reply.Length);
                Array.Copy(reply, 0, buffer, offset, length);
                return length;
            }
        }

        public override void GetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override void SetFeature(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>The boards plugged in; Install puts it in place as DeviceList.Local.</summary>
    public class BoardList : DeviceList
    {
        private readonly List<Board> boards = new List<Board>();

        public void Add(Board board)
        {
            lock (boards) boards.Add(board);
        }

        public void Remove(Board board)
        {
            lock (boards) boards.Remove(board);
        }

        public override IEnumerable<Device> GetAllDevices()
        {
            lock (boards) return boards.ToArray();
        }

        public override bool AreDriversBeingInstalled => false;

        /// <summary>
        /// DeviceList.Local has a private setter, so its backing field is set: nothing else lets
        /// code that asks DeviceList.Local see these boards.
        /// </summary>
        public void Install() =>
            typeof(DeviceList).GetField("<Local>k__BackingField", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, this);
    }
}
