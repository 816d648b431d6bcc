using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using SIRTCOM;
using Xunit;

namespace SIRTCOM.Tests
{
    /// <summary>The air of the tests and a Statemashine joined as the COM client joins it.</summary>
    public sealed class Station
    {
        public readonly Statemashine Sm = new Statemashine();
        public readonly string Log = Path.GetTempFileName();
        public readonly List<MyEventArgs> Events = new List<MyEventArgs>();
        int runs;

        public Station(params byte[][] frames)
        {
            // The air must be written before initialise and Start, so that the frames are in place
            // when the stick is opened.
            Air(frames);
            Sm.StartLoggin(Log);
            Assert.Equal(0, Sm.initialise(3));
            Assert.Equal(0, Sm.ClearPam());
            // Events is filled on the worker thread and read on the test thread, so both sides
            // lock it.
            Sm.OnStateChanged += (sender, e) => { lock (Events) Events.Add(e); };
        }

        /// <summary>A REC frame: the address at 3..6 and 10..13, AppCODE at 8, the telegram's fields from 14 on.</summary>
        public static byte[] Frame(uint address, byte appCode, params byte[] fields)
        {
            // The frame is sized to the stick's response buffer, so every frame offset up to its
            // maximum exists.
            var frame = new byte[SirtDLL.SirtInterface.SirtCMaxNumberOfResponseData];
            // BitConverter gives the bytes in machine order. Reversing them on a little-endian
            // machine puts the most significant byte first.
            var adr = BitConverter.GetBytes(address).Reverse().ToArray();
            adr.CopyTo(frame, 3);
            adr.CopyTo(frame, 10);
            // Seven plus the field count. For Semi, with its 6 fields, this is 13.
            frame[7] = (byte)(7 + fields.Length);
            frame[8] = appCode;
            fields.CopyTo(frame, 14);
            return frame;
        }

        /// <summary>Writes the frames the meters in range send into the file that SIRT_AIR names.</summary>
        public static void Air(params byte[][] frames)
        {
            string air = Path.GetTempFileName();
            File.WriteAllLines(air, frames.Select(f => BitConverter.ToString(f).Replace("-", " ")));
            // The variable applies to the whole process. Tests running in parallel would overwrite
            // each other's air.
            Environment.SetEnvironmentVariable("SIRT_AIR", air);
        }

        public int Send(byte slot, uint address, string zieladresse = "") =>
            Sm.SendPAM(address.ToString(), "0101", zieladresse, 0, slot, 0, "", "0", false);

        /// <summary>
        /// Starts the worker, waits until the condition holds (at most 10 s), then stops it and waits for its
        /// last round, so that the test and the next one have the stick alone.
        /// </summary>
        public void Run(Func<bool> until)
        {
            // Every Start and Stop logs one "Worker Thread endet" to this log. The wait below
            // counts them against runs.
            runs++;
            Sm.Start();
            var clock = Stopwatch.StartNew();
            while (!until() && clock.Elapsed.TotalSeconds < 10) Thread.Sleep(50);
            Sm.Stop();
            while (Regex.Matches(ReadLog(), "Worker Thread endet").Count < runs && clock.Elapsed.TotalSeconds < 20) Thread.Sleep(50);
        }

        /// <summary>Reads the log while the worker may still write to it, without keeping it from writing.</summary>
        string ReadLog()
        {
            // FileShare.ReadWrite is needed because the worker keeps the log open for writing. A
            // narrower share would fail to open the file.
            using (var reader = new StreamReader(new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }

        public byte[] EventTypes(byte slot)
        {
            lock (Events) return Events.Where(e => e.EinbauplatzNr == slot).Select(e => e.Eventtype).ToArray();
        }

        public string[] Register()
        {
            string a1, a2, a3, a4, a5;
            byte p12;
            Assert.Equal(0, Sm.GetPamRegister(out a1, out a2, out a3, out a4, out a5, out p12));
            // A slot without an address shows uint.MaxValue, so only used slots are returned.
            return new[] { a1, a2, a3, a4, a5 }.Where(a => a != "4294967295").ToArray();
        }
    }
}
