/*
 * Tests drive the SIRT driver through three entry points: Statemashine, Wrapper with typed out
 * parameters, and SirtInterface with string-array parameters. Before a port is opened, Station.Air
 * writes reply frames into the file that SIRT_AIR names, and the calls then return those frames.
 * The variable is process-wide, so a test that removes it affects every later open. The log test
 * uses libc getrlimit, setrlimit and signal to cap the log file at its current size for one write
 * and then lift the cap.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SirtDLL;
using Xunit;

namespace SIRTCOM.Tests
{
    public class DriverTests
    {
        /// <summary>
        /// Station.Frame writes this address big-endian into bytes 3..6 and 10..13, so register and
        /// record bytes read back as FF C3 50 53.
        /// </summary>
        const uint Meter = 4290990163; // FFC35053
        const string Key = "00112233445566778899AABBCCDDEEFF";

        /// <summary>
        /// Matches the C struct rlimit as two 64-bit fields, soft limit first, as on 64-bit Linux;
        /// the field order must not change.
        /// </summary>
        struct Rlimit { public ulong Cur, Max; }
        [DllImport("libc")] static extern int getrlimit(int resource, out Rlimit limit);
        [DllImport("libc")] static extern int setrlimit(int resource, ref Rlimit limit);
        /// <summary>
        /// A handler value of 1 is SIG_IGN. The previous handler that signal returns is discarded.
        /// </summary>
        [DllImport("libc")] static extern IntPtr signal(int signum, IntPtr handler);

        [Fact]
        public void InitialiseOpensAndActivatesTheStick_OrReportsTheDriversError()
        {
            var sm = new Statemashine();
            string log = Path.GetTempFileName();
            sm.StartLoggin(log);

            // With a single frame on the air, initialise returns 0. After SIRT_AIR is removed
            // further down, the same call returns 1.
            Station.Air(Station.Frame(Meter, 0));
            Assert.Equal(0, sm.initialise(3));
            string text = File.ReadAllText(log);
            Assert.Contains("SIRT Version: 1.0.0.0", text);
            Assert.Contains("ActivateSirt (1, 1, 60...) ret=0: no error", text);
            // The two expected lines differ by one space before ret, so the assertion pins the
            // exact spacing the driver logs.
            Assert.Contains("ActivateSirt (1, 17, 60...)  ret=0: no error", text);

            Environment.SetEnvironmentVariable("SIRT_AIR", null);
            Assert.Equal(1, sm.initialise(3));
            Assert.Equal("Usb or Bluetooth Failure", sm.GetLastErrorMessage());
        }

        [Fact]
        public void TheLogHasTheDllAndItsVersionThenEveryStepWithItsTime()
        {
            var station = new Station();
            Assert.Equal(typeof(Statemashine).Assembly.GetName().Version.ToString(), station.Sm.GetCOMVersion());
            Assert.Equal("SIRT driver stand-in 1.0", station.Sm.GetDLLVersion());
            Assert.True(station.Sm.LogToFile("step of the test station"));

            string[] lines = File.ReadAllLines(station.Log);
            Assert.EndsWith("\tSIRTCOM DLL " + typeof(Statemashine).Assembly.Location, lines[0]);
            Assert.EndsWith("\tSIRTCOM Version " + station.Sm.GetCOMVersion(), lines[1]);
            Assert.EndsWith("\tstep of the test station", lines.Last());
            // The check covers every line, including the two header lines, so each one must start
            // with a millisecond timestamp and a tab.
            Assert.All(lines, l => Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3}\t", l));

            // the client and the worker log at the same time: no line is lost
            ThreadStart steps = () => { for (int i = 0; i < 500; i++) station.Sm.LogToFile("parallel step"); };
            var other = new Thread(steps);
            other.Start();
            steps();
            other.Join();
            // Each thread writes 500 lines, giving 1000. A line that was lost or mixed with
            // another no longer ends with the exact text and lowers the count.
            Assert.Equal(1000, File.ReadAllLines(station.Log).Count(l => l.EndsWith("\tparallel step")));

            // the disk is full while a line longer than the writer's buffer is written, then has room again
            const int RLIMIT_FSIZE = 1, SIGXFSZ = 25;
            Rlimit room, full;
            getrlimit(RLIMIT_FSIZE, out room);
            // Setting the soft limit to the current length makes the next byte exceed it. Max
            // stays unchanged so the process can raise the soft limit back afterwards; without
            // ignoring SIGXFSZ, exceeding the limit would end the process.
            full = new Rlimit { Cur = (ulong)new FileInfo(station.Log).Length, Max = room.Max };
            signal(SIGXFSZ, (IntPtr)1); // ignored: the write fails with "File too large"
            setrlimit(RLIMIT_FSIZE, ref full);
            bool logged = station.Sm.LogToFile(new string('x', 10000));
            // The limit is restored before the asserts, so a failing assert cannot leave later
            // writes capped.
            setrlimit(RLIMIT_FSIZE, ref room);
            Assert.False(logged);
            Assert.True(station.Sm.LogToFile("step after the disk was full"));
        }

        [Fact]
        public void WrapperCallsReachTheDriver()
        {
            var w = new Wrapper();
            byte p12, p12_02;
            // The first result is ignored because an earlier test may have left the port open. The
            // second close is certain to find it closed.
            w.ClosePort(out p12);
            Assert.Equal(10, w.ClosePort(out p12));
            Assert.Equal(10, w.GetLastErrocode());
            Assert.Equal("Not Open", w.GetLastErrorMessage());

            // The fields 0, 0, 0x30, 0x39 in bytes 14..17 form 0x00003039 = 12345, which the BUP
            // below reports as Billing_Volume.
            Station.Air(Station.Frame(Meter, 1, 0, 0, 0x30, 0x39));
            Assert.Equal(0, w.SIRT_Open(3, 0, 1000, out p12));
            Assert.Equal(11, w.SIRT_Open(3, 0, 1000, out p12));
            Assert.Equal("Already Open", w.GetLastErrorMessage());
            Assert.Equal(0, w.ActivateSirt(1, 0x11, 60, out p12, out p12_02));
            Assert.Equal("1.0.0.0", w.GetSirtVersion());

            Assert.Equal(0, w.WritePam(0, 0, Meter.ToString(), "0101", 0, Key, 1234, out p12));
            byte[] register;
            Assert.Equal(0, w.ReadPamReg(0, 0, "4294967295", out p12, out register));
            // Byte 0 of the response is skipped. The address just written follows as FF C3 50 53
            // and then FF.
            Assert.Equal(new byte[] { 0xFF, 0xC3, 0x50, 0x53, 0xFF }, register.Skip(1).Take(5));

            byte[] rec;
            Assert.Equal(0, w.GetRec(1, out rec, out p12));
            Assert.Equal(Meter, Statemashine.NumberFromByteArray(rec, 3, 6));
            Assert.Equal("12345", new BUP(rec).Billing_Volume);
            // Only one frame was aired, so the second read returns 3.
            Assert.Equal(3, w.GetRec(1, out rec, out p12));
            Assert.Equal("Bup Or Semi Stack empty", w.GetLastErrorMessage());

            byte[] response;
            byte lengthAck;
            Assert.Equal(0, w.SendTransparent("0102AB", out response, out lengthAck));
            Assert.Equal(3, lengthAck);
            Assert.Equal(new byte[] { 1, 2, 0xAB }, response.Take(3));

            byte[] buffer = Station.Frame(Meter, 8, 1, 2, 3);
            Assert.Equal(0, w.SirtDecrypt(ref buffer, Key));
            // Because the buffer is passed by ref, it is compared with a freshly built frame
            // rather than with itself.
            Assert.Equal(Station.Frame(Meter, 8, 1, 2, 3), buffer);

            Assert.Equal(0, w.DeActivateSirt(out p12));
            Assert.Equal(0, w.ClosePort(out p12));
            Assert.Equal(10, w.DeActivateSirt(out p12));
        }

        [Fact]
        public void StringParameterCallsReachTheDriver()
        {
            var sirt = new SirtInterface();
            byte p12;
            sirt.ClosePort(out p12);
            Assert.Equal(10, sirt.GetRec(new[] { "1" }, out _));
            Assert.Equal("Not Open", sirt.LastErrorMessage);

            Station.Air(Station.Frame(Meter, 0));
            Assert.Equal(0, sirt.OpenPort(new[] { "3", "32", "1000" }, out p12));
            Assert.Equal(0, sirt.ActivateSirt(new[] { "1", "17", "60" }, out _));
            Assert.Equal("1.0.0.0", sirt.GetSirtVersion());
            Assert.Equal("SIRT driver stand-in 1.0", sirt.GetDLLVersion());

            // hex parameters: P81_1, P81_2, address, command, level, pin, AES key (optional)
            Assert.Equal(0, sirt.WritePam(new[] { "0", "0", "FFC35053", "0101", "0", "4D2", Key }, out p12));
            Assert.Equal(0, sirt.WritePam(new[] { "0", "0", " FFC35054 ", "0101", "0", "0", " " }, out p12));
            SirtInterface.SirtsResRec register;
            Assert.Equal(0, sirt.ReadPamReg(new[] { "0", "0", "FFFFFFFF" }, out register));
            // The padded address FFC35054 was parsed and now follows the first address in write
            // order.
            Assert.Equal(new byte[] { 0xFF, 0xC3, 0x50, 0x53, 0xFF, 0xC3, 0x50, 0x54, 0xFF }, register.ResponseBuffer.Skip(1).Take(9));

            SirtInterface.SirtsResRec rec;
            Assert.Equal(0, sirt.GetRec(new[] { "1" }, out rec));
            Assert.Equal(Meter, Statemashine.NumberFromByteArray(rec.ResponseBuffer, 3, 6));

            SirtInterface.SirtTransparentCmd transparent;
            Assert.Equal(0, sirt.SendTransparent(new[] { "2", "0A0B" }, out transparent));
            Assert.Equal(2, transparent.lengthACK);
            Assert.Equal(new byte[] { 0x0A, 0x0B }, transparent.ResponseBuffer.Take(2));

            Assert.Equal(0, sirt.SirtDecrypt(rec.ResponseBuffer, Tools.StringToByteArrayFastest(Key)));
            Assert.Equal(0, sirt.DeActivateSirt(out p12));
            Assert.Equal(0, sirt.ClosePort(out p12));
            Assert.Equal(0, sirt.LastErrocode);
            // A successful close resets the code to 0, so the Not Open error from the start of the
            // test does not persist.
            Assert.Equal("no error", sirt.LastErrorMessage);
        }

        [Fact]
        public void SerialNumbersAndHex()
        {
            var sirt = new SirtInterface();
            Assert.Equal("990163", sirt.ConvertSerialNrToFabnr("99040163"));
            Assert.Equal("FFC35053", sirt.ConvertSerialNrToRadioAdress("99040163"));
            Assert.Equal("0", sirt.ConvertSerialNrToFabnr("9904x163"));
            Assert.Equal("0", sirt.ConvertSerialNrToRadioAdress("9904016"));
            Assert.Equal(new byte[] { 0x0A, 0xBC, 0xFF }, Tools.StringToByteArrayFastest("0abcFF"));
            // Assert.Throws passes only for exactly System.Exception, so an odd digit count must
            // throw that type and not a subclass.
            Assert.Throws<Exception>(() => Tools.StringToByteArrayFastest("ABC"));
        }
    }
}
