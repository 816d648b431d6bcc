/*
 * Holds the state of one radio exchange with a device and decodes its reply packets for COM
 * clients. PAM.Init records the device address, command and optional target address, and
 * DataReceivedHandler is then fed each received buffer. The handler dispatches on the byte at
 * index 8, replaces the held BUP, DEBUG or SEMI object and counts each reply type. A reply with
 * code 8 is parsed by SEMI, sets the state to SEMI_Received and stops the stopwatch that StartTime
 * began, so GetTime then reports the seconds up to that reply. SEMI reads fixed offsets of the
 * buffer into properties and builds a readable text dump alongside them.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Text;
using System.Runtime.InteropServices;

namespace SIRTCOM
{
    /// <summary>
    /// AutoDual exposes the public fields and methods to COM clients through a generated dual
    /// interface, so adding, removing or reordering public members changes what those clients bind
    /// to.
    /// </summary>
    [Guid("360068A6-35C0-40FA-8AA2-47560FAF0940")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PAM
    {

        /// <summary>
        /// Bup, Semi and Debug each hold the most recent decoded reply of their type, and each new
        /// reply of that type replaces the previous one.
        /// </summary>
        public BUP Bup;
        public SEMI Semi;
        public DEBUG Debug;
        public string CommandHex;
        public byte P12;
        public byte P81_1;
        public byte level;
        public decimal Pin;
        /// <summary>
        /// Converted from hex to key bytes on every DEBUG or SEMI reply, but only while IsEncrypted
        /// is true.
        /// </summary>
        public string KeyHex;
        /// <summary>
        /// Counts replies with code 0 or 1, which are both decoded as BUP.
        /// </summary>
        public int CountBup;
        public int CountSemi;
        public int CountDebug;
        public string RadioAddress;
        public string Zieladresse;
        /// <summary>
        /// Within this class only Addr_Changed and SEMI_Received are assigned; the field starts at
        /// the default 0, which matches no member of PAMStates.
        /// </summary>
        public PAMStates State;
        public byte EinbauplatzNr;
        public bool TimeoutOccured;
        public bool IsEncrypted;
        /// <summary>
        /// Holds the return value of the last SIRT_Decrypt call; the handler parses the reply
        /// whatever this value is.
        /// </summary>
        public int DecryptResult;
        public bool ChangeAdresse;
        public bool DeletedFromPAMRegister;
        /// <summary>
        /// The stopwatch is started only by StartTime and stopped only by StopTime, including the
        /// stop that happens when a SEMI reply arrives.
        /// </summary>
        Stopwatch stopWatch;

        [ComVisible(true)]
        public enum PAMStates
        {
            Send = 1,
            InPamRegister = 2,
            SEMI_Received = 3,
            Addr_Changed = 4,
            Timeout = 5,
            Error = 6
        } 

        public PAM()
        {
            stopWatch = new Stopwatch();
            IsEncrypted = false;
        }
      
        public void StartTime()
        {
            // Stopwatch.Start resumes from the time already elapsed rather than resetting, and
            // Init does not reset it, so a reused instance keeps adding time across exchanges.
            stopWatch.Start();
        }

        public void StopTime()
        {
            stopWatch.Stop();
        }

        [ComVisible(true)]
        public int GetTime()
        {
            // Convert.ToInt32 rounds to the nearest whole second, with halves going to the even
            // number: 1.6 s gives 2, 2.5 s gives 2, 3.5 s gives 4.
            return Convert.ToInt32(stopWatch.Elapsed.TotalSeconds);
        }

        /// <summary>
        /// Both addresses are parsed as decimal integers, and a non-numeric address makes
        /// Convert.ToInt64 throw a FormatException. State, counters and the stored replies are not
        /// reset here.
        /// </summary>
        public void Init(string Adresse, string HexCommand, string Zieladresse)
        {
            Adresse = Adresse.Trim();
            Zieladresse = Zieladresse.Trim();
            TimeoutOccured = false;

            // The command is stored as given and is not trimmed, unlike the two addresses.
            CommandHex = HexCommand;
            RadioAddress = Adresse;
            DeletedFromPAMRegister = false;

            // The comparison is numeric, so "00123" and "123" count as the same address and no
            // change is requested. When the target is empty, || stops the check before anything is
            // parsed.
            if (Zieladresse == "" || Convert.ToInt64(Zieladresse) == Convert.ToInt64(Adresse))
            {
                ChangeAdresse = false;
                // Zieladresse always ends up holding the address the device is expected to answer
                // from after the command.
                this.Zieladresse = Adresse;
            }
            else
            {
                ChangeAdresse = true;
                this.Zieladresse = Zieladresse;
            }
        }



        /// <summary>
        /// Address is the sender address of the reply, and the buffer must hold at least 9 bytes
        /// for the code at index 8. Codes other than 0, 1, 8 and 11 are ignored.
        /// </summary>
        public void DataReceivedHandler(byte[] ResponseBuffer, long Address)
        {
            switch (ResponseBuffer[8])
            {
                case 0:
                    Bup = new BUP(ResponseBuffer);
                    CountBup++;

                    //Prüfen ob die Adresse geändert wurde und die PAM antwortet
                    if (ChangeAdresse == true)
                    {
                        // A reply that comes from the new address shows the change took effect.
                        // Replies still coming from the old address leave State untouched.
                        if (Address == Convert.ToInt64(Zieladresse))
                        {
                            //Adresse geändert und erfolgreich
                            State = PAMStates.Addr_Changed;
                            break;
                        }
                    }

                    break;

                case 1:
                    Bup = new BUP(ResponseBuffer);
                    CountBup++;

                    //Prüfen ob die Adresse geändert wurde und die PAM antwortet
                    if (ChangeAdresse == true)
                    {
                        if (Address == Convert.ToInt64(Zieladresse))
                        {
                            //Adresse geändert und erfolgreich
                            State = PAMStates.Addr_Changed;
                            break;
                        }
                    }

                    break;

                case 11:
                    // The DEBUG object below is built from the same buffer that was passed to
                    // SIRT_Decrypt.
                    if (IsEncrypted)
                    {
                        DecryptResult = SirtDLL.SirtInterface.SirtFunc.SIRT_Decrypt(ResponseBuffer, SirtDLL.Tools.StringToByteArrayFastest(KeyHex));
                    }

                    Debug = new DEBUG(ResponseBuffer);
                    CountDebug++;

                    break;

                // The SEMI constructor runs before State and the timer are updated, so a buffer
                // too short to parse throws there and leaves both unchanged. A later SEMI reply
                // overwrites an earlier Addr_Changed state.
                case 8:
                    if (IsEncrypted)
                    {
                        DecryptResult = SirtDLL.SirtInterface.SirtFunc.SIRT_Decrypt(ResponseBuffer, SirtDLL.Tools.StringToByteArrayFastest(KeyHex));
                    }

                    Semi = new SEMI(ResponseBuffer);

                    //PAM antwortet mit SEMI-Paket
                    State = PAMStates.SEMI_Received;
                    StopTime();
                    CountSemi++;
                    break;
            }
        }

    }


    /// <summary>
    /// Decodes one code-8 reply into typed properties. Multi-byte numbers are read big-endian from
    /// fixed offsets, so the buffer must hold at least 102 bytes.
    /// </summary>
    [Guid("281F335B-409D-4C28-B414-C026D3B5F85B")]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class SEMI
    {

        public string HexData { get; protected set; }
        public byte Length { get; protected set; }
        public byte AppCODE { get; protected set; }
        public byte Counter { get; protected set; }
        public string RadioAdr { get; protected set; }
        public string Billing_Volume { get; protected set; }
        public byte Alarm { get; protected set; }
        public byte PAM_status { get; protected set; }
        /// <summary>
        /// The five status flags have private setters and are derived only from the bits of
        /// PAM_status.
        /// </summary>
        public bool PAMStatus_WrongAccessLevel { get; private set; }
        public bool PAMStatus_CommandNotSupported { get; private set; }
        public bool PAMStatus_PinAccessLocked { get; private set; }
        public bool PAMStatus_MixedSingleCommand { get; private set; }
        public bool PAMStatus_ValueOutOfRange { get; private set; }
        public byte PAM_RSSI { get; protected set; }
        public byte Meter_Type { get; protected set; }
        public int Transmission_Interval { get; protected set; }
        public byte LAT_Interval { get; protected set; }
        public double Current_Flow { get; protected set; }
        public string Backward_Volume { get; protected set; }
        public byte Number_of_Dials { get; protected set; }
        public byte Volume_Unit { get; protected set; }
        public string Meter_Id { get; protected set; }
        public byte OM_Status { get; protected set; }
        public int OM_Transmission_Interval { get; protected set; }
        public byte Alarm_Mask_Active_Information { get; protected set; }
        public byte Leakage_Detection_Parameters { get; protected set; }
        public byte Broken_Pipe_Detection_Parameters { get; protected set; }
        public int Battery_Remaining { get; protected set; }
        public int Battery_End_Detected { get; protected set; }
        public int Maximum_Flow { get; protected set; }
        public int Time_of_maximum_Flow { get; protected set; }
        public int Low_Battery_detected { get; protected set; }
        public int Leak_Start { get; protected set; }
        public int Leak_End { get; protected set; }
        public int Magnetic_Tamper_Start { get; protected set; }
        public int Magnetic_Tamper_End { get; protected set; }
        /// <summary>
        /// These two are plain public fields, unlike the neighbouring properties, so callers can
        /// also write them.
        /// </summary>
        public int Module_Remove_Start;
        public int Module_Remove_End;
        public int Backflow_Start { get; protected set; }
        public int Backflow_End { get; protected set; }
        public int Broken_Pipe_Start { get; protected set; }
        public int Broken_Pipe_End { get; protected set; }
        public int Log_Content { get; protected set; }
        public int Logging_interval { get; protected set; }
        public int Fixed_Date_ReadingContent { get; protected set; }
        public byte Billing_day { get; protected set; }
        public int Actual_date_and_time { get; protected set; }
        public byte History_Error_Limit_days { get; protected set; }
        public string Customer_specific_text { get; protected set; }
        public int Time_of_FDR_Reset { get; protected set; }
        public int Time_of_LOG_Reset { get; protected set; }
        public byte MeterSize { get; protected set; }
        public int A_CRC { get; protected set; }

        /// <summary>
        /// Stores a reference to the caller's array, so later writes to that buffer are visible
        /// through it.
        /// </summary>
        private byte[] RawData;
        /// <summary>
        /// Collects one "Name: value" line per field, each ending in CRLF, in the order the fields
        /// are parsed.
        /// </summary>
        public string TextData = "";
        
        public SEMI(byte[] ResponseBuffer)
        {
            RawData = ResponseBuffer;

            // Each byte becomes "XX-"; once the dashes are replaced, the first 303 characters
            // cover bytes 0 to 100 plus a trailing space. BitConverter.ToString of n bytes gives
            // 3n−1 characters, so fewer than 102 bytes makes Substring throw.
            HexData = BitConverter.ToString(ResponseBuffer).Replace("-", " ").Substring(0, 303);
            TextData += ("HexData: " + HexData + "\r\n");

            // Byte 7 is the length and byte 8 the reply code that PAM dispatched on.
            Length = ResponseBuffer[7];
            TextData += ("Length: " + Length.ToString() + "\r\n");
            AppCODE = ResponseBuffer[8];
            TextData += ("AppCODE: " + AppCODE.ToString() + "\r\n");
            Counter = ResponseBuffer[9];
            TextData += ("Counter: " + Counter.ToString() + "\r\n");

            // The bytes are reversed so that, on a little-endian host, BitConverter reads bytes 10
            // to 13 big-endian: 00 00 01 02 gives 258.
            var a = new byte[4] { ResponseBuffer[13], ResponseBuffer[12], ResponseBuffer[11], ResponseBuffer[10] };
            RadioAdr = BitConverter.ToUInt32(a, 0).ToString();
            TextData += ("RadioAdr: " + RadioAdr.ToString() + "\r\n");

            var b = new byte[4] { ResponseBuffer[17], ResponseBuffer[16], ResponseBuffer[15], ResponseBuffer[14] };
            Billing_Volume = BitConverter.ToUInt32(b, 0).ToString();
            TextData += ("Billing_Volume: " + Billing_Volume.ToString() + "\r\n");

            Alarm = ResponseBuffer[18];
            TextData += ("Alarm: " + Alarm.ToString() + "\r\n");
            PAM_status = ResponseBuffer[19];

            // BitArray numbers bit 0 as the least significant bit, so a status of 0x05 sets
            // CommandNotSupported (bit 0) and PinAccessLocked (bit 2). Bits 5 to 7 are not read.
            byte[] statusBytes = new byte[] { ResponseBuffer[19] };
            BitArray bi = new BitArray(statusBytes);
            PAMStatus_ValueOutOfRange = bi.Get(4);
            PAMStatus_MixedSingleCommand = bi.Get(3);
            PAMStatus_PinAccessLocked = bi.Get(2);
            PAMStatus_WrongAccessLevel = bi.Get(1);
            PAMStatus_CommandNotSupported = bi.Get(0);

            TextData += ("PAM_status: " + PAM_status.ToString() + "\r\n");
            // This call must stay after the flags are set, because GetPamErrorMessage builds its
            // text from them.
            TextData += ("PamErrorMessage: " + GetPamErrorMessage() + "\r\n");

            PAM_RSSI = ResponseBuffer[20];
            TextData += ("PAM_RSSI: " + PAM_RSSI.ToString() + "\r\n");

            Meter_Type = ResponseBuffer[21];
            TextData += ("Meter_Type: " + Meter_Type.ToString() + "\r\n");
            // A 16-bit big-endian value from 0 to 65535: bytes 0x01, 0x2C give 256 + 44 = 300.
            Transmission_Interval = (ResponseBuffer[22] * 256) + ResponseBuffer[23];
            TextData += ("Transmission_Interval: " + Transmission_Interval.ToString() + "\r\n");
            LAT_Interval = ResponseBuffer[24];
            TextData += ("LAT_Interval: " + LAT_Interval.ToString() + "\r\n");
            // Stored as a double, but the value is still a whole number built from two bytes.
            Current_Flow = (ResponseBuffer[25] * 256) + ResponseBuffer[26];
            TextData += ("Current_Flow : " + Current_Flow.ToString() + "\r\n");

            var c = new byte[4] { ResponseBuffer[30], ResponseBuffer[29], ResponseBuffer[28], ResponseBuffer[27] };
            Backward_Volume = BitConverter.ToUInt32(c, 0).ToString();
            TextData += ("Backward_Volume: " + Backward_Volume.ToString() + "\r\n");

            Number_of_Dials = ResponseBuffer[31];
            TextData += ("Number_of_Dials: " + Number_of_Dials.ToString() + "\r\n");
            Volume_Unit = ResponseBuffer[32];
            TextData += ("Volume_Unit: " + Volume_Unit.ToString() + "\r\n");

            var d = new byte[4] { ResponseBuffer[36], ResponseBuffer[35], ResponseBuffer[34], ResponseBuffer[33] };
            Meter_Id = BitConverter.ToUInt32(d, 0).ToString();
            TextData += ("Meter_Id: " + Meter_Id.ToString() + "\r\n");

            OM_Status = ResponseBuffer[37];
            TextData += ("OM_Status: " + OM_Status.ToString() + "\r\n");
            OM_Transmission_Interval = (ResponseBuffer[38] * 256) + ResponseBuffer[39];
            TextData += ("OM_Transmission_Interval: " + OM_Transmission_Interval.ToString() + "\r\n");
            Alarm_Mask_Active_Information = ResponseBuffer[40];
            TextData += ("Alarm_Mask_Active_Information: " + Alarm_Mask_Active_Information.ToString() + "\r\n");
            Leakage_Detection_Parameters = ResponseBuffer[41];
            TextData += ("Leakage_Detection_Parameters: " + Leakage_Detection_Parameters.ToString() + "\r\n");
            Broken_Pipe_Detection_Parameters = ResponseBuffer[42];
            TextData += ("Broken_Pipe_Detection_Parameters: " + Broken_Pipe_Detection_Parameters.ToString() + "\r\n");
            Battery_Remaining = (ResponseBuffer[43] * 256) + ResponseBuffer[44];
            TextData += ("Battery_Remaining: " + Battery_Remaining.ToString() + "\r\n");
            Battery_End_Detected = (ResponseBuffer[45] * 256) + ResponseBuffer[46];
            TextData += ("Battery_End_Detected: " + Battery_End_Detected.ToString() + "\r\n");
            Maximum_Flow = (ResponseBuffer[47] * 256) + ResponseBuffer[48];
            TextData += ("Maximum_Flow: " + Maximum_Flow.ToString() + "\r\n");
            Time_of_maximum_Flow = (ResponseBuffer[49] * 256) + ResponseBuffer[50];
            TextData += ("Time_of_maximum_Flow: " + Time_of_maximum_Flow.ToString() + "\r\n");
            Low_Battery_detected = (ResponseBuffer[51] * 256) + ResponseBuffer[52];
            TextData += ("Low_Battery_detected: " + Low_Battery_detected.ToString() + "\r\n");
            Leak_Start = (ResponseBuffer[53] * 256) + ResponseBuffer[54];
            TextData += ("Leak_Start: " + Leak_Start.ToString() + "\r\n");
            Leak_End = (ResponseBuffer[55] * 256) + ResponseBuffer[56];
            TextData += ("Leak_End: " + Leak_End.ToString() + "\r\n");
            Magnetic_Tamper_Start = (ResponseBuffer[57] * 256) + ResponseBuffer[58];
            TextData += ("Magnetic_Tamper_Start: " + Magnetic_Tamper_Start.ToString() + "\r\n");
            Magnetic_Tamper_End = (ResponseBuffer[59] * 256) + ResponseBuffer[60];
            TextData += ("Magnetic_Tamper_End: " + Magnetic_Tamper_End.ToString() + "\r\n");
            Module_Remove_Start = (ResponseBuffer[61] * 256) + ResponseBuffer[62];
            TextData += ("Module_Remove_Start: " + Module_Remove_Start.ToString() + "\r\n");
            Module_Remove_End = (ResponseBuffer[63] * 256) + ResponseBuffer[64];
            TextData += ("Module_Remove_End: " + Module_Remove_End.ToString() + "\r\n");
            Backflow_Start = (ResponseBuffer[65] * 256) + ResponseBuffer[66];
            TextData += ("Backflow_Start: " + Backflow_Start.ToString() + "\r\n");
            Backflow_End = (ResponseBuffer[67] * 256) + ResponseBuffer[68];
            TextData += ("Backflow_End: " + Backflow_End.ToString() + "\r\n");
            Broken_Pipe_Start = (ResponseBuffer[69] * 256) + ResponseBuffer[70];
            TextData += ("Broken_Pipe_Start: " + Broken_Pipe_Start.ToString() + "\r\n");
            Broken_Pipe_End = (ResponseBuffer[71] * 256) + ResponseBuffer[72];
            TextData += ("Broken_Pipe_End: " + Broken_Pipe_End.ToString() + "\r\n");
            Log_Content = (ResponseBuffer[73] * 256) + ResponseBuffer[74];
            TextData += ("Log_Content: " + Log_Content.ToString() + "\r\n");
            Logging_interval = (ResponseBuffer[75] * 256) + ResponseBuffer[76];
            TextData += ("Logging_interval: " + Logging_interval.ToString() + "\r\n");
            Fixed_Date_ReadingContent = (ResponseBuffer[77] * 256) + ResponseBuffer[78];
            TextData += ("Fixed_Date_ReadingContent: " + Fixed_Date_ReadingContent.ToString() + "\r\n");
            Billing_day = ResponseBuffer[79];
            TextData += ("Billing_day: " + Billing_day.ToString() + "\r\n");
            // A 32-bit big-endian value held in an int. With the default unchecked arithmetic, a
            // byte 80 of 0x80 or more wraps the result to a negative number.
            Actual_date_and_time = (ResponseBuffer[80] * 256 * 256 * 256) + (ResponseBuffer[81] * 256 * 256) + (ResponseBuffer[82] * 256) + ResponseBuffer[83];
            TextData += ("Actual_date_and_time: " + Actual_date_and_time.ToString() + "\r\n");
            History_Error_Limit_days = ResponseBuffer[84];
            TextData += ("History_Error_Limit_days: " + History_Error_Limit_days.ToString() + "\r\n");

            // Bytes 85 to 93 hold nine characters of text.
            var e = new byte[9]
            {
                ResponseBuffer[85],
                ResponseBuffer[86],
                ResponseBuffer[87],
                ResponseBuffer[88],
                ResponseBuffer[89],
                ResponseBuffer[90],
                ResponseBuffer[91],
                ResponseBuffer[92],
                ResponseBuffer[93]
            };
            // Encoding.Default is the system ANSI code page on .NET Framework and UTF-8 on .NET
            // Core. Zero bytes are kept as '\0' characters.
            Customer_specific_text = Encoding.Default.GetString(e);
            TextData += ("Customer_specific_text: " + Customer_specific_text.ToString() + "\r\n");
            Time_of_FDR_Reset = (ResponseBuffer[94] * 256) + ResponseBuffer[95];
            TextData += ("Time_of_FDR_Reset: " + Time_of_FDR_Reset.ToString() + "\r\n");
            Time_of_LOG_Reset = (ResponseBuffer[96] * 256) + ResponseBuffer[97];
            TextData += ("Time_of_LOG_Reset: " + Time_of_LOG_Reset.ToString() + "\r\n");
            MeterSize = ResponseBuffer[98];
            TextData += ("MeterSize: " + MeterSize.ToString() + "\r\n");
            // The CRC is only read and logged here; nothing compares it against the data.
            A_CRC = (ResponseBuffer[99] * 256) + ResponseBuffer[100];
            TextData += ("A_CRC: " + A_CRC.ToString() + "\r\n");
        }

        /// <summary>
        /// Messages are added in a fixed order that differs from the bit order, each followed by a
        /// space that Trim removes at the end. With no flags set, the result is an empty string.
        /// </summary>
        public string GetPamErrorMessage()
        {
            string message = "";

            if (PAMStatus_WrongAccessLevel) message += "Wrong access level. ";
            if (PAMStatus_CommandNotSupported) message += "Command not supported. ";
            if (PAMStatus_PinAccessLocked) message += "Pin access is locked. ";
            if (PAMStatus_MixedSingleCommand) message += "Mixed single commands in pam. ";
            if (PAMStatus_ValueOutOfRange) message += "Value is out of range. ";

            return message.Trim();
        }

    }
}
