/*
 * Tests run the Statemashine worker against aired reply frames through Station. A test sends PAMs
 * into slots, lets Station.Run start the worker until a condition holds, then checks PAM state,
 * the decoded SEMI, BUP or DEBUG fields, the events recorded per slot and the stick's PAM
 * register. In these tests the event type follows the reply's AppCODE: 8 for SEMI, 11 for DEBUG, 0
 * for BUP. A 2 appears after a send and 9 marks a timeout. Two handlers call back into
 * Statemashine during a run, so the log is also checked for worker exceptions.
 */
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SIRTCOM.Tests
{
    public class StatemashineTests
    {
        /// <summary>
        /// A is the same address as the driver tests' meter, FFC35053, and B is the next one,
        /// FFC35054.
        /// </summary>
        const uint A = 4290990163, B = 4290990164;
        const string Key = "00112233445566778899AABBCCDDEEFF";

        // Billing_Volume 12345, Alarm 0, PAM_status 0x05
        static byte[] Semi(uint address) => Station.Frame(address, 8, 0, 0, 0x30, 0x39, 0, 0x05);

        [Fact]
        public void ClearPamEmptiesThePamListAndTheSticksRegister()
        {
            var station = new Station();
            Assert.Equal(0, station.Send(1, A));
            Assert.Equal(0, station.Send(2, B));
            // Only A's entry goes, and B stays in the register.
            Assert.Equal(0, station.Sm.DeletePams(0x40, A.ToString()));
            Assert.Equal(new[] { B.ToString() }, station.Register());
            Assert.Equal(0, station.Sm.DeleteAllPamsFromPamregister());
            Assert.Empty(station.Register());

            Assert.Equal(0, station.Send(1, A));
            Assert.Equal(0, station.Sm.ClearPam());
            Assert.Null(station.Sm.GetPAM(1));
            Assert.Null(station.Sm.GetPAM(2));
            Assert.Empty(station.Register());
        }

        [Fact]
        public void APamGetsItsSemi()
        {
            byte[] semi = Semi(A);
            Encoding.ASCII.GetBytes("LINE 3   ").CopyTo(semi, 85); // Customer_specific_text, 85..93
            semi[94] = 0x01;                                       // Time_of_FDR_Reset, 94..95: 300
            // Bytes 0x01, 0x2C read big-endian give 1 * 256 + 44 = 300.
            semi[95] = 0x2C;
            var station = new Station(semi, Semi(B));
            // the client's handler sends the next PAM while the worker walks the PAM list
            station.Sm.OnStateChanged += (sender, e) => { if (e.EinbauplatzNr == 1 && e.Eventtype == 2) station.Send(2, B); };
            Assert.Equal(0, station.Send(1, A));
            Assert.Equal(PAM.PAMStates.Send, station.Sm.GetPAM(1).State);
            Assert.True(station.Sm.WaitingForSEMIInPamRegister());
            Assert.False(station.Sm.AllPAMsAreFinished());

            // Both slots have to reach SEMI_Received, including slot 2, which the handler sends
            // only after slot 1's event 2.
            station.Run(station.Sm.AllPAMsAreFinished);
            PAM pam = station.Sm.GetPAM(1);
            Assert.Same(pam, station.Sm.GetPAM(A.ToString()));
            Assert.Equal(new byte[] { 2, 8 }, station.EventTypes(1));
            Assert.Equal(PAM.PAMStates.SEMI_Received, station.Sm.GetPAM(2).State);
            Assert.DoesNotContain("Exception in Worker Thread", File.ReadAllText(station.Log));
            Assert.Equal(PAM.PAMStates.SEMI_Received, pam.State);
            Assert.False(station.Sm.WaitingForSEMIInPamRegister());
            Assert.Equal(A.ToString(), pam.Semi.RadioAdr);
            Assert.Equal("12345", pam.Semi.Billing_Volume);
            Assert.Equal("Command not supported. Pin access is locked.", pam.Semi.GetPamErrorMessage());
            Assert.Contains("PamErrorMessage: Command not supported. Pin access is locked.", pam.Semi.TextData);
            Assert.Equal("LINE 3   ", pam.Semi.Customer_specific_text);
            Assert.Equal(300, pam.Semi.Time_of_FDR_Reset);
        }

        [Fact]
        public void ADebugReplyIsDecoded()
        {
            var fields = new byte[40];
            fields[36] = 0x80; // Volume_Per_pulse, bytes 50..53: sign bit and 1.0 * 65536
            // Field i lands in frame byte 14 + i, so these are bytes 50 and 51. 0x00010000 / 65536
            // = 1.0, and the 0x80 sign bit turns it into -1.0.
            fields[37] = 0x01;
            var station = new Station(Station.Frame(A, 11, fields));
            Assert.Equal(0, station.Send(1, A));

            station.Run(() => station.Sm.GetPAM(1).Debug != null);
            DEBUG debug = station.Sm.GetPAM(1).Debug;
            Assert.Equal(new byte[] { 2, 11 }, station.EventTypes(1));
            Assert.Equal(-1.0, debug.Volume_Per_pulse);
            Assert.Contains("Volume_Per_pulse: -1 ml", debug.TextData);
        }

        [Fact]
        public void TheBupFromTheNewAddressEndsTheAddressChange()
        {
            var station = new Station(Station.Frame(B, 0));
            // The PAM goes to A with B as the new address, and only a BUP from B is aired.
            Assert.Equal(0, station.Send(1, A, B.ToString()));

            station.Run(() => station.EventTypes(1).Contains((byte)0));
            PAM pam = station.Sm.GetPAM(1);
            Assert.Same(pam, station.Sm.GetPAM(B.ToString()));
            Assert.Equal(PAM.PAMStates.Addr_Changed, pam.State);
            Assert.Equal(new byte[] { 2, 0 }, station.EventTypes(1).Take(2));
            // The register is empty because the old address A was deleted once B's BUP arrived.
            Assert.Empty(station.Register());
            Assert.Contains("BUP from new address " + B + " received. Delete old Address from PAM Register.", File.ReadAllText(station.Log));
        }

        [Fact]
        public void AnEncryptedReplyIsDecryptedThenDecoded()
        {
            var station = new Station(Semi(A));
            // The arguments are address, command, target, then 0, then slot 1 and level 0, the
            // key, pin "1234" and encrypted true. The stored PAM later shows the pin as 1234m.
            Assert.Equal(0, station.Sm.SendPAM(A.ToString(), "0101", "", 0, 1, 0, Key, "1234", true));

            station.Run(station.Sm.AllPAMsAreFinished);
            Assert.Equal("12345", station.Sm.GetPAM(1).Semi.Billing_Volume);
            Assert.Contains("Decryption returned 0", File.ReadAllText(station.Log));
        }

        [Fact]
        public void ResendPamWritesTheSlotsPamAgain()
        {
            var station = new Station(Semi(A));
            Assert.Equal(0, station.Sm.SendPAM(A.ToString(), "0102", "", 0, 1, 2, Key, "1234", true));
            station.Run(station.Sm.AllPAMsAreFinished);
            // Once the SEMI has arrived, the address is no longer in the register.
            Assert.Empty(station.Register());

            Assert.Equal(0, station.Sm.ResendPam(1));
            PAM pam = station.Sm.GetPAM(1);
            Assert.Equal(PAM.PAMStates.Send, pam.State);
            Assert.Equal(new object[] { A.ToString(), "0102", (byte)2, Key, 1234m, true },
                new object[] { pam.RadioAddress, pam.CommandHex, pam.level, pam.KeyHex, pam.Pin, pam.IsEncrypted });
            Assert.Equal(new[] { A.ToString() }, station.Register());
            Assert.Equal(-1, station.Sm.ResendPam(9));
        }

        [Fact]
        public void APamWithoutReplyTimesOut()
        {
            var station = new Station(Semi(B));
            // With A's SEMI never aired and a timeout of 0 seconds, slot 1 times out on the
            // worker's first pass.
            station.Sm.Timeout_s = 0;
            int timeouts = 0;
            // the client's handler resends the PAM on its first timeout while the worker walks the PAM list
            station.Sm.OnStateChanged += (sender, e) => { if (e.Eventtype == 9 && timeouts++ == 0) station.Sm.ResendPam(1); };
            Assert.Equal(0, station.Send(1, A));

            // timeouts++ == 0 is true only for the first event 9, so the PAM is resent once and
            // times out twice, giving 2, 9, 2, 9.
            station.Run(() => timeouts == 2 && station.Sm.AllPAMsAreFinished());
            PAM pam = station.Sm.GetPAM(1);
            Assert.Equal(new byte[] { 2, 9, 2, 9 }, station.EventTypes(1));
            Assert.DoesNotContain("Exception in Worker Thread", File.ReadAllText(station.Log));
            Assert.Equal(PAM.PAMStates.Timeout, pam.State);
            Assert.True(pam.TimeoutOccured);
            Assert.True(pam.GetTime() > 0);
        }

        [Fact]
        public void EachMeterHeardIsListedOnce()
        {
            byte[] bupA = Station.Frame(A, 0, 0, 0, 0x30, 0x39);
            bupA[9] = 7; // Counter
            var station = new Station(bupA, Station.Frame(B, 1), bupA);
            Assert.Equal(0, station.Send(1, A));

            station.Run(() => station.EventTypes(1).Contains((byte)0));
            // A's BUP arrives twice and B's frame once, yet each address is listed once, separated
            // by a space.
            Assert.Equal(A + " " + B, station.Sm.GetBUPRadioAdresses());
            Assert.Equal(new byte[] { 2, 0, 0 }, station.EventTypes(1).Take(3));
            Assert.DoesNotContain((byte)1, station.EventTypes(1));
            Assert.Equal("12345", station.Sm.GetPAM(1).Bup.Billing_Volume);
            Assert.Equal(7, station.Sm.GetPAM(1).Bup.Counter);
            Assert.Equal(PAM.PAMStates.InPamRegister, station.Sm.GetPAM(1).State); // its own address: no change

            station.Sm.ClearBUPRadioAdresses();
            Assert.Equal("", station.Sm.GetBUPRadioAdresses());
        }

        [Fact]
        public void TheRegisterHoldsFivePams()
        {
            var station = new Station();
            for (byte slot = 1; slot <= 5; slot++) Assert.Equal(0, station.Send(slot, A + slot));
            Assert.Equal(Enumerable.Range(1, 5).Select(i => (A + i).ToString()), station.Register());

            // Slots 1..5 hold the register's five entries, so a sixth PAM is refused with 6 and no
            // PAM is created for it.
            Assert.Equal(6, station.Send(6, A + 6));
            Assert.Equal("Pam Stack Full", station.Sm.GetLastErrorMessage());
            Assert.Null(station.Sm.GetPAM(6));

            Assert.Equal(0, station.Sm.ReadPams());
            Assert.Equal(PAM.PAMStates.InPamRegister, station.Sm.GetPAM(5).State);
            // The worker never ran, so slot 5 has only the event from its send.
            Assert.Equal(new byte[] { 2 }, station.EventTypes(5));
        }
    }
}
