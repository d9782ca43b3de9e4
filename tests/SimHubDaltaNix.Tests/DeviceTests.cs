/*
 * Runs DaltaNixDeviceManager against fake boards held in a BoardList and checks the HID reports
 * each board records. Start adds the boards, installs the list and hooks the connect and
 * disconnect events into two blocking queues, and only then starts the manager. Take waits on a
 * queue, so a missing event fails the test rather than hanging it. In each recorded report, byte 1
 * is the command: 2 is the firmware query, 0 is brightness and 1 is a frame.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DaltaNixBoard;
using Xunit;

namespace SimHubDaltaNix.Tests
{
    /// <summary>
    /// Boards reached through DeviceList.Local, which is process-wide, so these tests stay in one
    /// class and never run in parallel.
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty list.
        /// </summary>
        private readonly BoardList list = new BoardList();
        /// <summary>
        /// Events go into queues instead of being checked in the handlers, so a test can wait for
        /// them and compare the device instances they carry.
        /// </summary>
        private readonly BlockingCollection<DaltaNixDevice> connected = new BlockingCollection<DaltaNixDevice>();
        private readonly BlockingCollection<DaltaNixDevice> disconnected = new BlockingCollection<DaltaNixDevice>();

        private DaltaNixDeviceManager Start(params Board[] boards)
        {
            foreach (var board in boards)
                list.Add(board);
            list.Install();
            var manager = new DaltaNixDeviceManager();
            manager.DeviceConnected += connected.Add;
            manager.DeviceDisconnected += disconnected.Add;
            manager.Start();
            return manager;
        }

        private static DaltaNixDevice Take(BlockingCollection<DaltaNixDevice> events)
        {
            Assert.True(events.TryTake(out var device, 5000), "no event within 5 s");
            return device;
        }

        [Fact]
        public void FindsABoardAndSendsBrightnessAndFramesAsReports()
        {
            var board = new Board("SN1", "hid-1");
            using (Start(board))
            {
                var device = Take(connected);
                Assert.Equal(("SN1", 1), (device.SerialNumber, device.FirmwareVersion));

                // 300 does not fit in a byte, and the report carries 255, so the value is clamped
                // rather than wrapped to 44.
                device.QueueBrightness(300);
                device.QueueFrame(new DaltaNixFrame { Leds = 0x0180, BlinkSlow = 0x0201, BlinkNormal = 0x0403, BlinkFast = 0x0605 });
                Assert.True(board.WaitForReports(3));
                Assert.Equal((255, 0x0180, 0x0605), (board.Brightness, board.Leds, board.BlinkFast));
            }

            var reports = board.Reports;
            Assert.Equal(new byte[] { 0, 2, 0 }, reports[0].Take(3).ToArray());
            Assert.Equal(65, reports[1].Length);
            Assert.Equal(new byte[] { 0, 0, 255, 0 }, reports[1].Take(4).ToArray());
            // After command 1 come the four masks, low byte first, in the order Leds, BlinkSlow,
            // BlinkNormal, BlinkFast: 0x0180 gives 0x80, 0x01 and 0x0605 gives 0x05, 0x06.
            Assert.Equal(new byte[] { 0, 1, 0x80, 0x01, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0 }, reports[2].Take(11).ToArray());
        }

        [Fact]
        public void FollowsUnplugAndWriteFaults()
        {
            var board = new Board("SN1", "hid-1");
            using var manager = Start(board);
            var device = Take(connected);

            // Removing the board and raising the change notice makes the manager sweep again and
            // drop the unit.
            list.Remove(board);
            list.RaiseChanged();
            // The disconnect carries the same instance that the connect event gave.
            Assert.Same(device, Take(disconnected));
            Assert.Empty(manager.Devices);
            // The telemetry thread can still hold the released unit; queuing to it is a no-op.
            device.QueueFrame(DaltaNixFrame.AllOn());
            device.QueueBrightness(10);

            list.Add(board);
            list.RaiseChanged();
            device = Take(connected);
            var faulted = new ManualResetEventSlim();
            device.Faulted += d => faulted.Set();
            board.FailWrites = true;
            device.QueueFrame(DaltaNixFrame.AllOn());
            // The failed write leads to Faulted and to a disconnect for the same unit, although
            // the board is still listed.
            Assert.True(faulted.Wait(5000));
            Assert.Same(device, Take(disconnected));

            // The board is still listed, so a later sweep opens it again (its query fails); that
            // sweep must not report the faulted unit a second time.
            Assert.Equal(-1, Take(connected).FirmwareVersion);
            Assert.Empty(disconnected);
        }

        [Fact]
        public void ReleaseBlanksTheBoard()
        {
            var board = new Board("SN1", "hid-1");
            using (Start(board))
            {
                Take(connected).QueueFrame(DaltaNixFrame.AllOn());
                Assert.True(board.WaitForReports(2));
                Assert.Equal(0xFFFF, board.Leds);
            }

            // Disposing the manager writes the third report: a frame with every mask zero.
            Assert.Equal(3, board.Reports.Length);
            Assert.Equal(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 0, 0 }, board.Reports[2].Take(10).ToArray());
        }

        [Theory]
        [InlineData((byte)2, 2)]
        [InlineData(null, -1)]
        public void UnsupportedOrSilentFirmwareLeavesTheBoardUntouched(byte? firmware, int reported)
        {
            // Firmware 2 is not supported, and null makes the board stay silent, which the device
            // shows as -1.
            var board = new Board("SN1", "hid-1", firmware);
            using (Start(board))
            {
                var device = Take(connected);
                Assert.Equal(reported, device.FirmwareVersion);
                var queries = board.Reports.Length;
                device.QueueBrightness(10);
                device.QueueFrame(DaltaNixFrame.AllOn());
                Assert.False(board.WaitForReports(queries + 1, 500));
            }

            // Every report, including any written on release, is a query (command 2), so release
            // writes no blank frame to such a board.
            Assert.All(board.Reports, r => Assert.Equal(2, r[1]));
        }

        [Fact]
        public void IdenticalFrameIsNotSentAgain()
        {
            var board = new Board("SN1", "hid-1");
            using var manager = Start(board);
            var device = Take(connected);
            device.QueueFrame(DaltaNixFrame.Test(3));
            Assert.True(board.WaitForReports(2));

            device.QueueFrame(DaltaNixFrame.Test(3));
            // Brightness queued after the frame is written once the frame has been taken.
            device.QueueBrightness(5);
            // If the repeated frame had been written, this third report would be a frame and not
            // brightness.
            Assert.True(board.WaitForReports(3));

            Assert.Equal(new byte[] { 2, 1, 0 }, board.Reports.Select(r => r[1]).ToArray());
        }

        [Fact]
        public void FindAllMatchesSerialsIgnoringCaseAndKnowsBoardsWithoutOneByPath()
        {
            using var manager = Start(new Board("ab1", "hid-1"), new Board("AB1", "hid-2"), new Board(null, "hid-3"));
            for (int i = 0; i < 3; i++)
                Take(connected);

            Assert.Equal(new[] { "hid-1", "hid-2" }, manager.FindAll("Ab1").Select(d => d.DevicePath).OrderBy(p => p).ToArray());
            // A board without a serial number is given its device path as its serial, so FindAll
            // finds it by that path.
            Assert.Equal("hid-3", manager.FindAll("hid-3").Single().SerialNumber);
        }
    }
}
