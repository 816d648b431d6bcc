/*
 * Drives a serial radio interface through a native SIRT library and tracks the commands sent to
 * remote devices. Statemashine is the COM-visible front end: initialise opens and activates the
 * port, and SendPAM writes a command and records it as a PAM. Start launches a worker thread that
 * alternates ReadPams and PollRecs. ReadPams matches register slots to recorded PAMs and times
 * them out, and PollRecs drains received records and hands them to matching PAMs. State changes
 * reach COM clients through the OnStateChanged event declared by IEvent. Wrapper turns each native
 * call into an int status plus a cached error text, which both classes expose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Ports;
using System.Diagnostics;
using SirtResponse = SirtDLL.SirtInterface.SirtResponse;

namespace SIRTCOM
{
    #region hier die Declaration der vorhandenen COM-Fkt

    
    /// <summary>
    /// PamListe and RadioAddrList are shared between the worker thread and COM callers and are
    /// guarded by thisLock. Readers iterate snapshots from PamListeKopie rather than the list
    /// itself. Only list membership is locked: fields of the PAM objects inside are changed from
    /// both sides without a lock.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("581B3A54-55E0-4e07-8F37-5C20AAC47A25")]
    [ComSourceInterfaces(typeof(IEvent))]

    public class Statemashine
    {
        
        /// <summary>
        /// Every add, remove, clear and snapshot of PamListe or RadioAddrList in this class takes
        /// this lock.
        /// </summary>
        private object thisLock = new Object();
        /// <summary>
        /// A separate lock for the log file, so concurrent LogToFile calls append whole lines and
        /// do not contend with list operations.
        /// </summary>
        private object logLock = new Object();
        private Wrapper objWrapper;
        private List<SIRTCOM.PAM> PamListe;
        private Thread WorkerThread;
        /// <summary>
        /// Loop flag for Worker. Start sets it and Stop clears it, and the thread checks it only
        /// between polling rounds.
        /// </summary>
        private bool _polling;

        /// <summary>
        /// Unset until StartLoggin. Until then each LogToFile call fails inside its try block and
        /// returns false.
        /// </summary>
        private string LogFileName;
        /// <summary>
        /// Age limit for a PAM that has reached the PAM register, compared with PAM.GetTime() in
        /// ReadPams. A PAM older than this moves to Timeout and event 9 is raised. It is public, so
        /// COM clients can change it.
        /// </summary>
        public int Timeout_s = 90;
        /// <summary>
        /// Text of the last exception caught in this class; GetLastErrorMessage puts it in front of
        /// the wrapper's message. Nothing resets it, so an earlier exception text stays in front of
        /// later messages.
        /// </summary>
        private string _lastErrorMessage;

        /// <summary>
        /// Distinct radio addresses, stored as boxed long values, seen in records of type 0 or 1.
        /// Each initialise creates it anew, and GetBUPRadioAdresses reads it back.
        /// </summary>
        public ArrayList RadioAddrList;

        /// <summary>
        /// Raised through FireEventStateChanged. The worker loop also ends once no handler is
        /// attached.
        /// </summary>
        public event MyEventWithArgsDelegate OnStateChanged;

        /// <summary>
        /// Runs on the finalizer thread when the object is collected. It only writes a log line and
        /// does not stop the worker or close the port.
        /// </summary>
        ~Statemashine()
        {
            LogToFile("statemashine end");
        }

        /// <summary>
        /// Sets the log path, then writes the assembly location and version. The result reports
        /// only whether the second write succeeded.
        /// </summary>
        public bool StartLoggin(string Filename)
        {
            this.LogFileName = Filename;
            LogToFile("SIRTCOM DLL " + System.Reflection.Assembly.GetExecutingAssembly().Location);
            return LogToFile("SIRTCOM Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        public string GetCOMVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }

        public string GetDLLVersion()
        {
            return this.objWrapper.GetDLLVersion();
        }

        /// <summary>
        /// Appends one tab-separated line with a millisecond timestamp, opening and closing the
        /// file on each call. Any failure, such as no file name set or an unwritable path, is
        /// swallowed, echoed to the debug output and reported as false instead of being thrown.
        /// </summary>
        public bool LogToFile(string Text)
        {
            try
            {
                lock (logLock)
                {
                    using (System.IO.StreamWriter w = System.IO.File.AppendText(this.LogFileName))
                    {
                        w.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Text);
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                Debug.WriteLine("not logged: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "\t" + Text);
                Debug.WriteLine(e.Message);
                return false;
            }
        }

        /// <summary>
        /// RadioAddrList stays null until initialise creates it.
        /// </summary>
        public Statemashine()
        {
            objWrapper = new Wrapper();
            PamListe = new List<PAM>();
        }

        /// <summary>
        /// Reads bytes FromNumber to ToNumber inclusive as one big-endian unsigned number: each
        /// step multiplies the total by 256 and adds the next byte. Example: bytes 00 01 02 03 give
        /// ((0*256+1)*256+2)*256+3 = 66051. More than eight bytes, or eight with the top bit set,
        /// do not fit in a long, and indexes outside the array throw.
        /// </summary>
        public static long NumberFromByteArray(byte[] Bytearray, int FromNumber, int ToNumber)
        {
            long r = 0;

            for (int i = FromNumber; i <= ToNumber; i++)
            {
                r *= 256;
                r += (Bytearray[i]);
            }

            return r;
        }

        /// <summary>
        /// Brings the interface up in a fixed order: close any open port, open the given COM port,
        /// then make two ActivateSirt calls. Returns 0 on success, -1 if ClosePort throws, and
        /// otherwise the first nonzero native status.
        /// </summary>
        public int initialise(byte ComPort)
        {
            int ret;
            byte outP12 = 0;
            byte outP12_01 = 0;
            byte outP12_02 = 0;
            byte retries = 0;

            // The list of seen radio addresses is reset on every call, before any step can fail.
            RadioAddrList = new ArrayList();

            try
            {
                LogToFile("DLL Version: " + this.objWrapper.GetDLLVersion());
                // Closing first clears a session left open earlier. SirtErrorNotOpen is the
                // expected result when nothing was open, so only other codes are logged.
                ret = this.objWrapper.ClosePort(out outP12);
                if ((ret != 0) & (ret != (int)SirtResponse.SirtErrorNotOpen) )
                {
                    LogToFile("ClosePort ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage());
                }
            }
            catch (Exception e)
            {
                LogToFile("ClosePort Exception: " + e.Message);
                _lastErrorMessage = e.Message;
                return -1;
            }

            retries = 0;
            // Only timeouts are retried, with at most three attempts 100 ms apart. Any other error
            // ends the loop at once and is returned by the check below.
            do
            {
                ret = objWrapper.SIRT_Open(ComPort, 0, 1000, out outP12);
                if (ret != 0)
                {
                    LogToFile("SIRT_Open ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage());
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 3));

            if (ret != 0) return ret;

            LogToFile("SIRT Version: " + this.objWrapper.GetSirtVersion());

            retries = 0;
            // The same timeout-only retry with three attempts, but here every attempt is logged,
            // including a successful one.
            do
            {
                ret = objWrapper.ActivateSirt(1, 1, 60, out outP12_01, out outP12_02);
                LogToFile("ActivateSirt (1, 1, 60...) ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage());
                if (ret != 0)
                {
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 3));

            if (ret != 0) return ret;

            retries = 0;
            // Runs only after the first activation returned 0. Its status, after up to three
            // timeout attempts, is the result of initialise.
            do
            {
                ret = objWrapper.ActivateSirt(1, 0x11, 60, out outP12_01, out outP12_02);
                LogToFile("ActivateSirt (1, 17, 60...)  ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage());
                if (ret != 0)
                {
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 3));
            
            return ret;

        }

        /// <summary>
        /// Reads all five register slots and calls DeletePams for each slot that holds an address
        /// other than 0 or 0xFFFFFFFF. Returns only the status of the read: DeletePams logs failed
        /// deletes, but they are not reported here.
        /// </summary>
        public int DeleteAllPamsFromPamregister() 
        {
            int ret;
            byte outP12_01;
            long PamReg;
            byte[] outResponseBuffer;

            // 4294967295 is 0xFFFFFFFF, the largest 32-bit unsigned value, which
            // Wrapper.ReadPamReg converts with Convert.ToUInt32.
            ret = ReadPamRegister("4294967295", out outP12_01, out outResponseBuffer);
            if (ret == 0)
            {
                // Each slot is four bytes, starting at index 1, so i takes 1, 5, 9, 13 and 17, and
                // the last slot ends at index 20.
                for (int i = 1; i <= 17; i = i + 4)
                {
                    PamReg = NumberFromByteArray(outResponseBuffer, i, i + 3);
                    if ((PamReg != 4294967295) && (PamReg != 0))
                    {
                        DeletePams(0x40, PamReg.ToString());
                    }
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Writes a PAM to the given address with an empty command, no key and pin 0. WritePam
        /// parses "00" as length 0 with no payload bytes. Any nonzero status is retried, up to nine
        /// attempts in total 100 ms apart, and the last status is returned.
        /// </summary>
        public int DeletePams(byte P81_1, string Address)
        {

            byte outP12 = 0x00;
            bool bAgain = false;
            int ret = 0;
            byte retries = 0;

            retries = 0;
            do
            {
                bAgain = false;
                ret = objWrapper.WritePam(P81_1, 0x00, Address, "00", 0, "", 0, out outP12);
                LogToFile("DeletePams: WritePam(P81_1=" + P81_1.ToString() + ", P81_2=0, Addr=" + Address + ",cmdHex=00,level=0,keyhex='',pin=0)  ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage() + " P12=" + outP12.ToString() + ", Wdh=" + retries.ToString());
                if (ret != 0)
                {
                    bAgain = true;
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((bAgain == true) & (retries < 9));
            return ret;
 
        }

        /// <summary>
        /// Resets both the local list and the device. It forgets all tracked PAMs, drains pending
        /// records and issues a delete to address "000000" with P81_1 0x80. It then deletes each
        /// occupied register slot, refreshing with ReadPams after each step. Only the status of the
        /// final GetRec(4) call is returned; the earlier statuses are discarded.
        /// </summary>
        public int ClearPam()
        {

            byte outP12 = 0x00;
            int ret = 0;
            byte[] outResponseBuffer;
            bool bAgain = false;
            byte retries = 0;

            lock (thisLock)  
            { 
                // Emptying the list first means the PollRecs and ReadPams calls below find no PAM
                // to match, so they raise no state events for the PAMs being discarded.
                this.PamListe.Clear();
            }
   
            PollRecs();

            DeletePams(0x80,"000000");
            
            ReadPams();

            DeleteAllPamsFromPamregister();

            ReadPams();

            retries = 0;
            // GetRec with parameter 4 is retried on any nonzero status, up to nine attempts 100 ms
            // apart.
            do
            {
                bAgain = false;
                ret = this.objWrapper.GetRec(4, out outResponseBuffer,out outP12);
                LogToFile("GetRec (4...)  ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage() + " P12="+outP12.ToString());
                if (ret != 0)
                {
                    bAgain = true;
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((bAgain == true) & (retries < 9));
            
            return ret;

        }

        /// <summary>
        /// Looks up the PAM by slot number, removes it and sends its stored parameters again
        /// through SendPAM, which adds a fresh PAM on success. Returns -1 if no PAM exists for the
        /// slot. Because the old entry is removed before sending, a failed send leaves no entry for
        /// that slot.
        /// </summary>
        public int ResendPam(byte EinbauplatzNr)
        {
            int ret;
            PAM pam = GetPAM(EinbauplatzNr);
            if (pam == null) return -1;
            lock (thisLock)
            {
                this.PamListe.Remove(pam);
            }
            // Pin is stored as a decimal and passed back as a string, which SendPAM parses again
            // with Convert.ToDecimal.
            ret = SendPAM(pam.RadioAddress, pam.CommandHex, pam.Zieladresse, pam.P81_1, pam.EinbauplatzNr, pam.level, pam.KeyHex, pam.Pin.ToString(),pam.IsEncrypted);
            return ret;
        }

        /// <summary>
        /// Joins this class's last exception text with the wrapper's last status text. Trim removes
        /// the separating space when either part is empty or null.
        /// </summary>
        public string GetLastErrorMessage()
        {
            return (_lastErrorMessage + " " + this.objWrapper.GetLastErrorMessage()).Trim() ; 
        }

        /// <summary>
        /// Builds a PAM record and writes it to the device. On status 0 the record is added to
        /// PamListe in state Send, so ReadPams and PollRecs can track it. Any error other than
        /// SirtErrorPamStackFull is retried, up to nine attempts 100 ms apart; a full stack ends
        /// the loop at once. The status of the last attempt is returned.
        /// </summary>
        public int SendPAM(string Adresse, string CommandHex, string Zieladresse, byte P81_1, byte EinbauplatzNr, byte level, string KeyHex, string Pin, bool DecryptResult)
        {
            byte P81_2 = 0x00;
            byte outP12 = 0;
            int ret;
            byte retries = 0;

            bool bAgain = false;
            PAM pam = new PAM();
            pam.Init(Adresse, CommandHex, Zieladresse);
            pam.EinbauplatzNr = EinbauplatzNr;
            pam.P81_1 = P81_1;
            pam.level = level;
            pam.KeyHex = KeyHex;
            // Convert.ToDecimal throws for a non-numeric pin, before anything is written to the
            // device.
            pam.Pin = Convert.ToDecimal(Pin);
            pam.IsEncrypted = DecryptResult;

            retries = 0;
            do
            {
                bAgain = false;
                ret = this.objWrapper.WritePam(P81_1, P81_2, Adresse, CommandHex, pam.level, pam.KeyHex, pam.Pin, out outP12);
                // Each attempt overwrites P12, so after the loop outP12 and pam.P12 hold the value
                // from the final attempt.
                pam.P12 = outP12;
                pam.CommandHex = CommandHex;
                pam.KeyHex = KeyHex;
                pam.Pin = Convert.ToDecimal(Pin);
                
                // After a success bAgain stays false, so the loop ends and the PAM is added
                // exactly once.
                if (ret == 0)
                {
                    LogToFile("Status Einbauplatz " + pam.EinbauplatzNr + " => send");
                    pam.State = PAM.PAMStates.Send;
                    
                    lock (thisLock) 
                    { 
                        PamListe.Add(pam);
                    }
                }
                if ((ret != 0) & (ret != (int)SirtResponse.SirtErrorPamStackFull))
                {
                    bAgain = true;
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((bAgain == true) & (retries < 9));
  
            // Checks the final P12 for any of the bits in 0x04+0x10+0x20+0x40 = 0x74; for example,
            // 0x12 & 0x74 = 0x10, which sets Error. If the write succeeded, this marks the PAM
            // already in PamListe. If the write failed, only the local object changes and nothing
            // is recorded.
            if ((outP12 & (0x04+0x10+0x20+0x40)) > 0) 
            {
                pam.State = PAM.PAMStates.Error;
            }
            
            return ret;
        }

        /// <summary>
        /// Reads the PAM register for the given decimal address and logs every attempt with its
        /// retry count. Only timeouts are retried, up to nine attempts 100 ms apart.
        /// </summary>
        private int ReadPamRegister(string strAdrDec, out byte outP12_01, out byte[] outResponseBuffer)
        {
            
            int ret=0;
            int retries=0;
            
            do
            {
                ret = this.objWrapper.ReadPamReg(0, 0, strAdrDec, out outP12_01, out outResponseBuffer);
                LogToFile("ReadPamReg ('Adr="+strAdrDec+"')  ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage() + " P12_01=" + outP12_01.ToString() + ", Wdh="+ retries.ToString());
                if (ret == (int)SirtResponse.SirtErrorTimeout)
                {
                   retries++;
                    Thread.Sleep(100);
                }
            }
            while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 9));

            return ret;

        }

        /// <summary>
        /// Reads the whole register, with up to nine attempts on timeout, and returns the five slot
        /// addresses as decimal strings.
        /// </summary>
        public int GetPamRegister(out string strAdresse1, out string strAdresse2, out string strAdresse3, out string strAdresse4, out string strAdresse5, out byte outP12_01)
        {

            
            int ret = 0;
            int retries = 0;
            byte P82_1 = 0x00;
            byte P82_2 = 0x00;
            byte[] outResponseBuffer;
            
            do
            {
                ret = this.objWrapper.ReadPamReg(P82_1, P82_2, "4294967295", out outP12_01, out outResponseBuffer);
                LogToFile("ReadPamReg P81_1=" + P82_1 + ", p81_2=" + P82_2 + ", Adr=$FFFFFFFF=Wildcard, outP12_01=" + outP12_01.ToString() );
                if (ret == (int)SirtResponse.SirtErrorTimeout)
                {
                    retries++;
                    Thread.Sleep(100);
                }
            }
            while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 9));

            // BitConverter follows host byte order, so reversing bytes 1 to 4 gives, on a
            // little-endian host, the same big-endian value NumberFromByteArray reads from them.
            // Example: bytes 00 00 01 00 give 256. Slots 2 to 5 repeat this at offsets 5, 9, 13
            // and 17.
            byte[] Adr1 = { outResponseBuffer[4], outResponseBuffer[3], outResponseBuffer[2], outResponseBuffer[1] }; //Little Endian
            strAdresse1 = BitConverter.ToUInt32(Adr1, 0).ToString();
            byte[] Adr2 = { outResponseBuffer[8], outResponseBuffer[7], outResponseBuffer[6], outResponseBuffer[5] }; //Little Endian
            strAdresse2 = BitConverter.ToUInt32(Adr2, 0).ToString();
            byte[] Adr3 = { outResponseBuffer[12], outResponseBuffer[11], outResponseBuffer[10], outResponseBuffer[9] }; //Little Endian
            strAdresse3 = BitConverter.ToUInt32(Adr3, 0).ToString();
            byte[] Adr4 = { outResponseBuffer[16], outResponseBuffer[15], outResponseBuffer[14], outResponseBuffer[13] }; //Little Endian
            strAdresse4 = BitConverter.ToUInt32(Adr4, 0).ToString();
            byte[] Adr5 = { outResponseBuffer[20], outResponseBuffer[19], outResponseBuffer[18], outResponseBuffer[17] }; //Little Endian
            strAdresse5 = BitConverter.ToUInt32(Adr5, 0).ToString();

            return ret;
        }

        /// <summary>
        /// One polling step for the register. Each occupied slot is logged and matched to tracked
        /// PAMs by radio address; a match in Send moves to InPamRegister, starts its timer and
        /// raises event 2. Every PAM still InPamRegister whose elapsed time exceeds Timeout_s then
        /// moves to Timeout with event 9. Returns the read status, and the timeout pass runs even
        /// when the read failed.
        /// </summary>
        public int ReadPams()
        {
            byte outP12_01 = 0x00;
            int ret = 0;
            byte[] outResponseBuffer;

            ret = ReadPamRegister("4294967295", out outP12_01, out outResponseBuffer);

            if (ret == 0)
            {
                for (int i = 1; i <= 17; i = i + 4)
                {
                    long PamReg = NumberFromByteArray(outResponseBuffer, i, i + 3);
                    
                    if (PamReg != 4294967295 && PamReg != 0)
                    {
                        // Slot number for the log: i = 1, 5, 9, 13 and 17 gives 1 + (i-1)/4 = 1 to
                        // 5.
                        LogToFile(" in Pamregister " + (1 + (i - 1) / 4).ToString() + ": " + PamReg.ToString());
                        foreach (PAM p in PamListeKopie())
                        {
                            // Addresses are compared as numbers, so leading zeros or surrounding
                            // spaces in the stored decimal text do not matter. A non-numeric
                            // RadioAddress throws.
                            if (Convert.ToInt64(p.RadioAddress.Trim()) == PamReg)
                            {
                                // Only PAMs still in Send advance, so a PAM that stays in the
                                // register across many polls starts its timer and raises event 2
                                // once.
                                if (p.State == PAM.PAMStates.Send)
                                {
                                    p.State = PAM.PAMStates.InPamRegister;
                                    p.StartTime();
                                    FireEventStateChanged(p.EinbauplatzNr, 2, PamReg.ToString());
                                }
                            }
                        }
                    }
                    else
                    {
                        LogToFile(" in Pamregister " + (1 + (i - 1) / 4).ToString() + ": frei");
                    }
                }
            }

            foreach (PAM p in PamListeKopie())
            {
                if (p.State == PAM.PAMStates.InPamRegister && p.GetTime() > Timeout_s)
                {
                    p.State = PAM.PAMStates.Timeout;
                    p.TimeoutOccured = true;
                    p.StopTime();
                    FireEventStateChanged(p.EinbauplatzNr, 9, p.RadioAddress);
                }
            }
            
            return ret;
        }

        /// <summary>
        /// Drains received records until GetRec returns a nonzero status. For each record, bytes 3
        /// to 6 give the sender address and byte 8 the record type. Types 0 and 1 add the sender to
        /// RadioAddrList. Every tracked PAM whose radio or target address matches gets the record
        /// and an event carrying the type.
        /// </summary>
        private void PollRecs()
        {
            int ret = 0;
            byte[] RECResponseBuffer;
            byte outP12_01 = 0x00;
            byte retries = 0;

            // The outer loop continues while ret is 0, so one call handles as many records as the
            // device returns in a row.
            do
            {
                ret = 0;
                do
                { 
                    ret = this.objWrapper.GetRec(1, out RECResponseBuffer, out outP12_01);
                    // The empty-stack status is how a normal drain ends, so it is not logged.
                    if (ret != 0 & ret != (int)SirtResponse.SirtErrorBupOrSemiStackempty)
                    {
                        LogToFile("GetRec (1,...)  ret=" + ret.ToString() + ": " + this.objWrapper.GetLastErrorMessage() + " P12_01=" + outP12_01.ToString() + ", Wdh=" + retries.ToString());
                    }
                    // retries is not reset between records, so at most nine timeouts are retried
                    // across the whole drain, not per record.
                    if (ret == (int)SirtResponse.SirtErrorTimeout)
                    {
                        retries++;
                        Thread.Sleep(100);
                    }
                }
                while ((ret == (int)SirtResponse.SirtErrorTimeout) & (retries < 9));
                
                long RecvdAddress = NumberFromByteArray(RECResponseBuffer, 3, 6);
                // An address of 0 in bytes 3 to 6 skips all handling of the record.
                if (RecvdAddress != 0)
                {
                    if (RECResponseBuffer[8] == 1 || RECResponseBuffer[8] == 0) 
                    {
                        lock (thisLock)
                        {
                            // Records of type 0 or 1 are collected whether or not a PAM matches.
                            // Contains compares boxed long values by value, so each address
                            // appears once.
                            if (!RadioAddrList.Contains(RecvdAddress))
                            {
                                RadioAddrList.Add(RecvdAddress);
                            }
                        }
                    }
                    foreach (PAM p in PamListeKopie())
                    {
                        // A PAM matches on its original RadioAddress or on its Zieladresse, so
                        // records from the device's target address still reach the same PAM.
                        if (Convert.ToInt64(p.RadioAddress.Trim()) == RecvdAddress || Convert.ToInt64(p.Zieladresse.Trim()) == RecvdAddress)
                        {
                            
                            // The handler runs before the type checks below, which then log
                            // p.Semi, p.Debug and p.DecryptResult.
                            p.DataReceivedHandler(RECResponseBuffer, RecvdAddress);
                            
                            // A record of type 0x08 is logged as SEMI and forwarded as event 8;
                            // type 0x0B below is logged as DEBUG and forwarded as event 11.
                            if (RECResponseBuffer[8] == 0x08)
                            {
                                LogToFile("SEMI received from " + RecvdAddress.ToString() + " for Ebp " + p.EinbauplatzNr);
                                if (p.IsEncrypted)
                                {
                                    LogToFile("Decryption returned " + p.DecryptResult);
                                }
                                LogToFile(p.Semi.TextData);
                                FireEventStateChanged(p.EinbauplatzNr, RECResponseBuffer[8], RecvdAddress.ToString());
                            }

                            if (RECResponseBuffer[8] == 0x0B)
                            {
                                LogToFile("DEBUG received from " + RecvdAddress.ToString() + " for Ebp " + p.EinbauplatzNr);
                                if (p.IsEncrypted)
                                {
                                    LogToFile("Decryption returned " + p.DecryptResult);
                                }
                                LogToFile(p.Debug.TextData);
                                FireEventStateChanged(p.EinbauplatzNr, RECResponseBuffer[8], RecvdAddress.ToString());
                            }

                            if (RECResponseBuffer[8] == 1 || RECResponseBuffer[8] == 0)
                            {
                                LogToFile("BUP received from " + RecvdAddress.ToString() + " for Ebp " + p.EinbauplatzNr);
                                // When a PAM has ChangeAdresse set and a record arrives from its
                                // target address, the first such record deletes the old
                                // RadioAddress from the register and sets DeletedFromPAMRegister.
                                // Any later one deletes the target address as well. Both cases
                                // then call ReadPams, which refreshes slot states and timeouts
                                // from inside the drain.
                                if (p.ChangeAdresse == true)
                                {
                                    if (RecvdAddress == Convert.ToInt64(p.Zieladresse))
                                    {
                                        if (p.DeletedFromPAMRegister == false)
                                        {
                                            LogToFile("BUP from new address " + RecvdAddress + " received. Delete old Address from PAM Register.");
                                            DeletePams(0x40, p.RadioAddress);
                                            p.DeletedFromPAMRegister = true;
                                        }
                                        else
                                        {
                                            LogToFile("BUP from new address " + RecvdAddress + " received. Delete also the new address from PAM Register.");
                                            DeletePams(0x40, p.Zieladresse);
                                        }
                                        ReadPams();
                                    }
                                }
                                // The BUP event is raised for every matching PAM, whether or not
                                // an address change was handled.
                                FireEventStateChanged(p.EinbauplatzNr, RECResponseBuffer[8], RecvdAddress.ToString());
                            }
                        }
                    }
                }
            }
            while (ret == 0);
        }

        /// <summary>
        /// True while any tracked PAM is in Send or InPamRegister, and false for an empty list.
        /// AllPAMsAreFinished returns the opposite value and also logs.
        /// </summary>
        public bool WaitingForSEMIInPamRegister()
        {

            foreach (PAM p in PamListeKopie())
            {
                if ((p.State == PAM.PAMStates.InPamRegister) || (p.State == PAM.PAMStates.Send)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the first PAM in list order with this slot number, or null. Later PAMs with the
        /// same slot number are not reachable through this overload.
        /// </summary>
        public PAM GetPAM(byte EinbauplatzNr)
        {
            foreach (PAM p in PamListeKopie())
            {
                if (p.EinbauplatzNr == EinbauplatzNr) 
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Compares the numeric value of the argument with each PAM's radio or target address, and
        /// the first match wins. A non-numeric argument or stored address throws.
        /// </summary>
        public PAM GetPAM(string RadioAddress)
        {
            foreach (PAM p in PamListeKopie())
            {
                if (Convert.ToInt64(p.RadioAddress) == Convert.ToInt64(RadioAddress) || Convert.ToInt64(p.Zieladresse) == Convert.ToInt64(RadioAddress))
                {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies the list under thisLock, so callers can iterate while SendPAM, ResendPam or
        /// ClearPam change the list on another thread. The array holds references to the same PAM
        /// instances as the list.
        /// </summary>
        private PAM[] PamListeKopie()
        {
            lock (thisLock)
            {
                return PamListe.ToArray();
            }
        }

        public void ClearBUPRadioAdresses()
        {
            lock (thisLock)
            {
                this.RadioAddrList.Clear();
            }
        }

        /// <summary>
        /// Joins the stored addresses in insertion order, separated by single spaces, and returns
        /// an empty string for an empty list.
        /// </summary>
        public string GetBUPRadioAdresses()
        {
            string s = "";
            lock (thisLock)
            {
                foreach (long address in RadioAddrList)
                {
                    s += address.ToString() + " ";
                }
            }
            return s.Trim();
        }

        /// <summary>
        /// Returns false as soon as a PAM in Send or InPamRegister is found, so an empty list
        /// counts as finished.
        /// </summary>
        public bool AllPAMsAreFinished()
        {
            
            foreach (PAM p in PamListeKopie())
            {

                if ((p.State == PAM.PAMStates.InPamRegister) || (p.State == PAM.PAMStates.Send))
                {
                    return false;
                } 
            }
            LogToFile("AllPAMsAreFinished = true");
            return true;
        }

       
        /// <summary>
        /// Each call creates and starts a new thread running Worker, and the field keeps only the
        /// latest one. A thread created this way is a foreground thread, so it keeps the process
        /// alive until its loop ends.
        /// </summary>
        public void Start()
        {
            _polling = true;
            WorkerThread = new Thread(new ThreadStart(Worker));
            WorkerThread.Start();
        }

        /// <summary>
        /// Only clears the flag and does not wait. The worker finishes its current round of
        /// ReadPams, PollRecs and a 200 ms sleep before it ends.
        /// </summary>
        public void Stop()
        {
            LogToFile("Worker Thread is stopping"); 
            _polling = false;
        }

        /// <summary>
        /// Each round runs ReadPams and then PollRecs, each in its own try block, so a failure in
        /// one does not skip the other. Exception text goes to the log and to _lastErrorMessage.
        /// The loop runs at least once and stops when _polling is false or no handler is attached
        /// to OnStateChanged.
        /// </summary>
        private void Worker()
        {
            LogToFile("Worker Thread has Started");
            
            do
            {
                try { ReadPams(); }
                catch (Exception e) 
                {
                    LogToFile("Exception in Worker Thread (ReadPams): " + e.Message);
                    _lastErrorMessage = "Exception in Worker Thread (ReadPams): " + e.Message ;
                }
                try { PollRecs(); }
                catch (Exception e) 
                {
                    LogToFile("Exception in Worker Thread (PollRecs): " + e.Message);
                    _lastErrorMessage = "Exception in Worker Thread (PollRecs): " + e.Message ;
                }
                Thread.Sleep(200);
            }
            while (_polling == true & OnStateChanged != null);
             LogToFile("Worker Thread endet");
        }

        /// <summary>
        /// Builds the event arguments and raises OnStateChanged synchronously on the calling
        /// thread, which is the worker when ReadPams or PollRecs run from Worker. Named logging
        /// happens only for slot numbers above 0, but the event is raised for slot 0 too. Handler
        /// exceptions are caught, logged and kept in _lastErrorMessage, so they do not end the
        /// worker loop.
        /// </summary>
        private void FireEventStateChanged(byte EinbauplatzNr, byte Eventtype, string Adresse)
        {
            try
            {
                if (OnStateChanged != null)
                {
                   
                    // Raise the event by invoking the delegate
                    MyEventArgs e = new MyEventArgs();
                    e.EinbauplatzNr = EinbauplatzNr;
                    e.Eventtype = Eventtype; 
                    e.Adresse = Adresse;
                    if (EinbauplatzNr > 0) 
                    { 
                        // Within this class, codes 0, 1, 8 and 11 come straight from the record
                        // type byte, 2 comes from ReadPams and 9 marks a timeout. Other values
                        // only change the log text.
                        switch (Eventtype) 
                        { 
                            case 0x00:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=0 BUP 0 received)");
                                break;    
                            case 0x01:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=1 BUP 1 received)");
                                break;
                            case 0x02:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=2 Now in PAM Register)");
                                break;
                            case 0x04:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=4 ???????)");
                                break;
                            case 0x08:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=8 SEMI received)");
                                break;
                            case 0x09:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=9 PAM Timeout)");
                                break;
                            case 0x0A:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=10 BER Report)");
                                break;
                            case 0x0B:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=11 DEBUG received)");
                                break;
                            default:
                                LogToFile("calling OnStateChanged  (" + EinbauplatzNr + ", Adresse=" + Adresse + ", Eventtype=" + Eventtype + " unknown)");
                                break;
                        } 
                    }
                    OnStateChanged(this, e);
                }
                else
                {
                    LogToFile("Fehler: FireEventStateChanged OnStateChanged=null (kein Event");
                }
            }
            catch (Exception e)
            {
                LogToFile("Fehler im Eventhandler für OnStateChange: " + e);
                _lastErrorMessage = "Fehler im Eventhandler für OnStateChange: " + e.Message ;
            }
        }

    }



    #endregion

    #region Hier die EventArgs nach dem COM-Interface
    /// <summary>
    /// Event data sent to COM clients: the slot number, the event type as listed in
    /// FireEventStateChanged, and the address as decimal text.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("D25BA0EA-FB15-4f75-AA02-3C864B251449")]
    public class MyEventArgs : EventArgs
    {
        #region Implementation

        public Byte EinbauplatzNr { get; set; }
        public Byte Eventtype { get; set; }
        public string Adresse { get; set; }
        #endregion
    }
    #endregion

    #region Hier die Wrapper-Klasse sie die *.dll aufruft    
    /// <summary>
    /// Wraps each native SIRT call: it stores the returned status in _lastErrorCode, maps its low
    /// byte to a text in _lastErrorMessage and returns the full status. Every call overwrites these
    /// cached values, so they describe only the most recent operation. The class takes no lock, so
    /// the worker thread and COM callers share the same cache.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("EFA07998-0A69-4EF8-81F8-98D812B3A648")]




    public class Wrapper
    {
        #region Globale Variablen

        /// <summary>
        /// Used only by GetDLLVersion; every other call goes to the static SirtFunc methods.
        /// </summary>
        private SirtDLL.SirtInterface objSIRTInterface;
        private string _lastErrorMessage;
        private int _lastErrorCode;
        
        #endregion
        #region Konstruktoren
        public Wrapper()
        {
            objSIRTInterface = new SirtDLL.SirtInterface();
           
        }
        #endregion

        public int GetLastErrocode()
        {
            return _lastErrorCode;
        }

        public string GetLastErrorMessage()
        {
            return _lastErrorMessage;
        }

        public void ClearLastErrorMessage()
        {
            _lastErrorMessage="";
        }

        /// <summary>
        /// On any exception, returns the text "DLL ERROR" and keeps the exception message;
        /// _lastErrorCode is left unchanged.
        /// </summary>
        public string GetDLLVersion()
        {
            try
            {
               

                return objSIRTInterface.GetDLLVersion();
            }
            catch (Exception e)
            {
                _lastErrorMessage = e.Message;
                 return "DLL ERROR";
            }
        }

        public int SIRT_Open(Byte ComPort, Byte ctrl00, int interfaceTimeout, out Byte p12)  //	  mit auszugebenden Parametern
        {
            // Convert.ToUInt16 throws OverflowException for interface timeouts outside 0 to 65535,
            // before the native call.
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Open(ComPort, ctrl00, Convert.ToUInt16(interfaceTimeout), out p12);
            // Only the low byte selects the message, so status 0x0105 looks up the same text as
            // 0x05. The full value is still returned.
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        public int ClosePort(out byte outP12)
        {
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Close(out outP12);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        public int ActivateSirt(byte modul1, byte modul2, byte actTimeout, out byte outP12_01, out byte outP12_02)
        {
            SirtDLL.SirtInterface.SirtReponse2Bytes outResponse;

            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Activate_SIRT(modul1, modul2, actTimeout, out outResponse);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            outP12_01 = outResponse.P12_01;
            outP12_02 = outResponse.P12_02;
            return _lastErrorCode;
        }

        public int DeActivateSirt(out byte p12)
        {
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Deactivate_SIRT(out p12);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return  _lastErrorCode;
        }

        /// <summary>
        /// Passes a pointer to a zeroed local struct to the native call. On status 0 it formats the
        /// four fields as "a.b.c.d". On any other status it returns the error text instead, so both
        /// outcomes come back as a plain string.
        /// </summary>
        unsafe public string GetSirtVersion()
        {
            SirtDLL.SirtInterface.SirtSResVersion outResponse = new SirtDLL.SirtInterface.SirtSResVersion(); 
            outResponse.VS0 = 0; 
            outResponse.VS1 = 0; 
            outResponse.VS2 = 0; 
            outResponse.VS3 = 0;

            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Get_Version(&outResponse);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));

            if (_lastErrorCode == 0)
            {
                string nVersion = outResponse.VS0.ToString() + "." + outResponse.VS1.ToString() + "." + outResponse.VS2.ToString() + "." + outResponse.VS3.ToString();
                return nVersion;
            }
            else
            {
                return _lastErrorMessage;
            }
        }

        /// <summary>
        /// Returns the record buffer and the P12 byte taken from the native response struct,
        /// together with the status.
        /// </summary>
        public int GetRec(byte recParameter, out byte[] outResponseBuffer, out byte outP12_01)
        {
            
            SirtDLL.SirtInterface.SirtsResRec outResponse;
            
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Get_REC(recParameter, out outResponse);
            outResponseBuffer = outResponse.ResponseBuffer;
            outP12_01 = outResponse.P12_01;
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        /// <summary>
        /// Parses the command hex into bytes: the first byte is the length, and the rest is the
        /// payload copied into a buffer of SirtCMaxCmdBufferLength bytes. Example: "03AABBCC" gives
        /// Length 3 and payload AA BB CC. The address must be a decimal string that fits in a uint,
        /// or Convert.ToUInt32 throws.
        /// </summary>
        public int WritePam(byte P81_1, byte P81_2, string strAdrDec, string CmdHex, byte level, string strKeyHex, decimal pin, out byte p12)
        {
            uint VarAdPam = Convert.ToUInt32(strAdrDec);
            byte[] Cmd = SirtDLL.Tools.StringToByteArrayFastest(CmdHex);
            SirtDLL.SirtInterface.SirtsWritePamCmd cmd = new SirtDLL.SirtInterface.SirtsWritePamCmd();
            cmd.CMD = new byte[SirtDLL.SirtInterface.SirtCMaxCmdBufferLength];
            cmd.Length = Cmd[0];
            // Copies every byte after the length byte, whatever the length value says. A payload
            // larger than the buffer makes Array.Copy throw ArgumentException.
            Array.Copy(Cmd, 1, cmd.CMD, 0, Cmd.Length - 1);
            
            SirtDLL.SirtInterface.SirtCryptKey key = new SirtDLL.SirtInterface.SirtCryptKey();
            // A null or empty key string passes a null key to the native call. Otherwise the key
            // bytes go into a 16-byte array, zero-padded when shorter; a key longer than 16 bytes
            // makes the copy throw.
            if (string.IsNullOrEmpty(strKeyHex))
            {
                key.key = null;
            }
            else
            { 
                byte[] KeyBytes = SirtDLL.Tools.StringToByteArrayFastest(strKeyHex);
                key.key = new byte[16]; 
                Array.Copy(KeyBytes,0, key.key, 0, KeyBytes.Length); 
            }

            // Convert.ToUInt32 rounds a fractional pin to an integer and throws when the rounded
            // value is outside the uint range.
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Write_PAM(P81_1,P81_2,VarAdPam,cmd,level,Convert.ToUInt32(pin),key.key,out p12);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        /// <summary>
        /// Converts the decimal address with Convert.ToUInt32 and returns P12 and the buffer from
        /// the response struct. ReadPams and DeleteAllPamsFromPamregister treat buffer bytes 1 to
        /// 20 as five four-byte slots.
        /// </summary>
        public int ReadPamReg(byte p82_1, byte p82_2, string strAdrDec, out byte outP12_01, out byte[] outResponseBuffer)
        {

            uint VarAdPam = Convert.ToUInt32(strAdrDec);
            SirtDLL.SirtInterface.SirtsResRec outResponse;

            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Read_PAMreg(p82_1, p82_2, VarAdPam, out outResponse);
            
            outP12_01 = outResponse.P12_01;
            outResponseBuffer = outResponse.ResponseBuffer;
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        /// <summary>
        /// Sends the hex string as a raw command: all parsed bytes are copied, and the length is
        /// taken from the byte count. The response length and buffer are read from cmd after the
        /// native call. More bytes than the buffer holds make Array.Copy throw, and more than 255
        /// would make Convert.ToByte throw.
        /// </summary>
        public int SendTransparent(string strCmdHex, out byte[] ResponseBuffer, out byte lengthACK)
        {
            SirtDLL.SirtInterface.SirtTransparentCmd cmd = new SirtDLL.SirtInterface.SirtTransparentCmd();
            cmd.CMD = new byte[SirtDLL.SirtInterface.SirtCMaxCmdBufferLength];
            cmd.ResponseBuffer = new byte[SirtDLL.SirtInterface.SirtCMaxCmdBufferLength];
            
            byte[] bytCmd = SirtDLL.Tools.StringToByteArrayFastest(strCmdHex);
            Array.Copy(bytCmd, 0, cmd.CMD, 0, bytCmd.Length ) ;
            cmd.lengthCMD = Convert.ToByte(bytCmd.Length);
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_SendTransparent(cmd);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            lengthACK= cmd.lengthACK;
            ResponseBuffer =cmd.ResponseBuffer;
             return _lastErrorCode;
        }

        /// <summary>
        /// Passes the caller's buffer and the parsed key bytes to SIRT_Decrypt. The ref parameter
        /// is never reassigned here, so any result reaches the caller only through the array's
        /// contents.
        /// </summary>
        public int SirtDecrypt(ref byte[] buffer, string strKeyHex)
        {
            byte[] KeyBytes = SirtDLL.Tools.StringToByteArrayFastest(strKeyHex);
            _lastErrorCode = SirtDLL.SirtInterface.SirtFunc.SIRT_Decrypt(buffer, KeyBytes);
            MakeErrorMessage((SirtDLL.SirtInterface.SirtResponse)(_lastErrorCode & 0xFF));
            return _lastErrorCode;
        }

        /// <summary>
        /// There is no default branch. A status whose low byte matches none of these cases leaves
        /// the previous text in place, so the message can belong to an earlier call.
        /// </summary>
        private string MakeErrorMessage(SirtDLL.SirtInterface.SirtResponse errorCode)
        {
            switch (errorCode)
            {
                case SirtDLL.SirtInterface.SirtResponse.SirtDllAck:
                    _lastErrorMessage="no error";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorUsbBluetoothFailure:
                    _lastErrorMessage="Usb or Bluetooth Failure";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorDevnameAcccodeNomatch:
                    _lastErrorMessage="Device Name Access Code No Match";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorBupOrSemiStackempty:
                    _lastErrorMessage="Bup Or Semi Stack empty";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorBupOrSemiStackoverflow:
                    _lastErrorMessage="Bup Or Semi Stackoverflow";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorNomoreSemiInstack:
                    _lastErrorMessage="No more Semi In stack";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorPamStackEmpty:
                    _lastErrorMessage="Pam Stack Empty";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorPamStackFull:
                    _lastErrorMessage="Pam Stack Full";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorReadError:
                    _lastErrorMessage="Read Error";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorTimeout:
                    _lastErrorMessage="Timeout";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorNotOpen:
                    _lastErrorMessage="Not Open";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorAlreadyOpen:
                    _lastErrorMessage="Already Open";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorOutofmemory:
                    _lastErrorMessage="Out of memory";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorResponseBuffer:
                    _lastErrorMessage="Response Buffer";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorCrcFailure:
                    _lastErrorMessage="CrcFailure";break;
                case SirtDLL.SirtInterface.SirtResponse.SirtErrorWriteFailed:
                    _lastErrorMessage="Write Failed";break;
            }
            return _lastErrorMessage;
        }
    }
    #endregion

    #region Declaration attribute for the host event interface is the managed interface that is exposed as the outgoing COM sink events interface

    // These are traditional interface declarations
    [Guid("69BFC529-1DED-450a-AB03-7DA067555914")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IEvent
    {
        /// <summary>
        /// COM clients bind to dispatch id 1 to receive the OnStateChanged event raised by
        /// Statemashine, which names this interface in ComSourceInterfaces. The method name has to
        /// match the event name for the binding.
        /// </summary>
        [DispId(1)]
        void OnStateChanged(object sender, MyEventArgs e);
    }
    #endregion

    /// <summary>
    /// The delegate type of Statemashine.OnStateChanged. Its parameters match
    /// IEvent.OnStateChanged, so COM sinks can receive the event.
    /// </summary>
    public delegate void MyEventWithArgsDelegate(object sender, MyEventArgs e);
}
