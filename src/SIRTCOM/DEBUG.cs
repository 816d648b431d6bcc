/*
 * Decodes the response to a debug command into read-only properties and a TextData dump, using a
 * fixed layout whose decoded fields run from byte 7 to byte 60. The constructor walks the buffer
 * once in byte order. Single bytes are copied as they are, two-byte fields are built high byte
 * first, four-byte fields are reversed and read with BitConverter, and two volume fields are
 * scaled as 16.16 fixed point. After each field, its name and value are appended to TextData as
 * one line, so the text follows the buffer order.
 */
using System;

namespace SIRTCOM
{
    /// <summary>
    ///   This class interpretes the answer of a  debug command on a device.
    /// </summary>
    [System.Runtime.InteropServices.Guid("113BBAA0-50BE-46C0-B366-F9FB5BFBB0D9")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class DEBUG
    {
        //RawData Block
        public String HexData { get; protected set; }
        /// <summary>
        /// Holds a reference to the caller's array without copying it, so later changes by the
        /// caller show through here.
        /// </summary>
        private byte[] RawData;                 //Rohwert von sirt
        public String TextData;                 //alle ausgelesenen Telegramme in lesbarer Form 
        //Period Block
        public byte Length { get; protected set; }
        public byte AppCODE { get; protected set; }
        public byte Counter { get; protected set; }
        public String RadioAdr { get; protected set; }
        public byte Debug_Type { get; protected set; }
        public byte Meter_Type { get; protected set; }
        public byte Radio_Fw_Version { get; protected set; }
        public byte Fw_Version { get; protected set; }
        public int Fw_Revision { get; protected set; }
        //MetergetDate Block
        public byte Hw_Version { get; protected set; }
        public byte Factory_State { get; protected set; }
        public String PCB_ID { get; protected set; }
        public byte Temperature { get; protected set; }
        public int Battery_Voltage { get; protected set; }
        public byte Wake_Up_Interval { get; protected set; }
        public byte TxPower_Level_Sensus_RF { get; protected set; }
        public byte TxPower_Level_Flexnet { get; protected set; }
        public int Frequency_Offset { get; protected set; }
        public byte Reboot_Count { get; protected set; }
        public byte Watchdog_Count { get; protected set; }
        public String Battery_Seconds { get; protected set; }
        public byte Meter_Sample_rate { get; protected set; }
        public byte History_Scale { get; protected set; }
        public byte Register_Mode { get; protected set; }
        public byte History_Size { get; protected set; }
        public byte Factory_calibration { get; protected set; }
        public byte Meter_Size { get; protected set; }
        /// <summary>
        /// Both volume values are fixed-point numbers that the constructor converts to double.
        /// </summary>
        public double Volume_Per_LED_Pulse { get; protected set; }
        public double Volume_Per_pulse { get; protected set; }
        public String Offset_Factor { get; protected set; }
        public byte Offset_Time { get; protected set; }

        //Ending Block
        public int A_CRC { get; protected set; } 



        /// <summary>
        /// Needs at least 62 bytes: indices go up to 60, and the hex prefix below needs one more
        /// byte. With fewer bytes an exception is thrown during construction and no object is
        /// returned.
        /// </summary>
        public DEBUG(byte[] ResponseBuffer)                        //Debug-Befehl zur Auswertung des Debugtelegrammes
        {
            RawData = ResponseBuffer;

            //************************
            //Antwort aufbereiten
            //************************

            HexData = BitConverter.ToString(ResponseBuffer).Replace("-", " ").Substring(0, 183);
            TextData = "HexData: " + HexData + "\r\n";

            //Anfang (Period)
            //Length Byte

            Length = ResponseBuffer[7];
            TextData = TextData + "Length: " + Length.ToString() + "\r\n";


            //ApCODE 

            AppCODE = ResponseBuffer[8];
            TextData = TextData + "AppCODE: " + AppCODE.ToString() + "\r\n";


            //Counter 

            Counter = ResponseBuffer[9];
            TextData = TextData + "Counter: " + Counter.ToString() + "\r\n";




            //Radio Adress

            byte[] b = { ResponseBuffer[13], ResponseBuffer[12], ResponseBuffer[11], ResponseBuffer[10] };
            RadioAdr = BitConverter.ToUInt32(b, 0).ToString();
            TextData = TextData + "RadioAdr: " + RadioAdr.ToString() + "\r\n";


            //Debug Type

            Debug_Type = ResponseBuffer[14];
            TextData = TextData + "Debug_Type: " + Debug_Type.ToString() + "\r\n";


            //Meter type

            Meter_Type = ResponseBuffer[15];
            TextData = TextData + "Meter_Type: " + Meter_Type.ToString() + "\r\n";

            //Radio Firmware Version
            Radio_Fw_Version = ResponseBuffer[16];
            TextData = TextData + "Radio_Fw_Version: " + Radio_Fw_Version.ToString() + "\r\n";

            //FNr
            Fw_Version = ResponseBuffer[17];
            TextData = TextData + "Fw_Version: " + Fw_Version.ToString() + "\r\n";

            //Firmware Version
            Fw_Revision = ResponseBuffer[18] * 256 + ResponseBuffer[19];
            TextData = TextData + "Fw_Revision: " + Fw_Revision.ToString() + "\r\n";



            //MetergetDate Block

            //Hw_Version
            Hw_Version = ResponseBuffer[20];
            TextData = TextData + "Hw_Version: " + Hw_Version.ToString() + "\r\n";


            //Factory_State
            Factory_State = ResponseBuffer[21];
            TextData = TextData + "Factory_State: " + Factory_State.ToString() + "\r\n";


            //PCB_ID
            byte[] c = { ResponseBuffer[25], ResponseBuffer[24], ResponseBuffer[23], ResponseBuffer[22] };
            PCB_ID = BitConverter.ToUInt32(c, 0).ToString();
            TextData = TextData + "PCB_ID : " + PCB_ID.ToString() + "\r\n";



            //Temperatur
            Temperature = ResponseBuffer[26];
            TextData = TextData + "Temperature: " + Temperature.ToString() + "\r\n";



            //Battery_Voltage
            Battery_Voltage = ResponseBuffer[27] * 256 + ResponseBuffer[28];
            TextData = TextData + "Battery_Voltage: " + Battery_Voltage.ToString() + "\r\n";



            //Wake_Up_Interval
            Wake_Up_Interval = ResponseBuffer[29];
            TextData = TextData + "Wake_Up_Interval: " + Wake_Up_Interval.ToString() + "\r\n";



            //TxPower_Level_Sensus_RF
            TxPower_Level_Sensus_RF = ResponseBuffer[30];
            TextData = TextData + "TxPower_Level_Sensus_RF: " + TxPower_Level_Sensus_RF.ToString() + "\r\n";



            //TxPower_Level_Flexnet
            TxPower_Level_Flexnet = ResponseBuffer[31];
            TextData = TextData + "TxPower_Level_Flexnet: " + TxPower_Level_Flexnet.ToString() + "\r\n";



            //Frequency_Offset
            Frequency_Offset = ResponseBuffer[32] * 256 + ResponseBuffer[33];
            TextData = TextData + "Frequency_Offset: " + Frequency_Offset.ToString() + "\r\n";



            //Reboot_Count
            Reboot_Count = ResponseBuffer[34];
            TextData = TextData + "Reboot_Count: " + Reboot_Count.ToString() + "\r\n";




            //Watchdog_Count
            Watchdog_Count = ResponseBuffer[35];
            TextData = TextData + "Watchdog_Count: " + Watchdog_Count.ToString() + "\r\n";



            //Battery_Seconds
            byte[] d = { ResponseBuffer[39], ResponseBuffer[38], ResponseBuffer[37], ResponseBuffer[36] };
            Battery_Seconds = BitConverter.ToUInt32(d, 0).ToString();
            TextData = TextData + "Battery_Seconds : " + Battery_Seconds.ToString() + "\r\n";




            //Meter_Sample_rate
            Meter_Sample_rate = ResponseBuffer[40];
            TextData = TextData + "Meter_Sample_rate: " + Meter_Sample_rate.ToString() + "\r\n";



            //History_Scale
            History_Scale = ResponseBuffer[41];
            TextData = TextData + "History_Scale: " + History_Scale.ToString() + "\r\n";



            //Register_Mode
            Register_Mode = ResponseBuffer[42];
            TextData = TextData + "Register_Mode: " + Register_Mode.ToString() + "\r\n";



            //History_Size
            History_Size = ResponseBuffer[43];
            TextData = TextData + "History_Size: " + History_Size.ToString() + "\r\n";



            //Factory_calibration
            Factory_calibration = ResponseBuffer[44];
            TextData = TextData + "Factory_calibration: " + Factory_calibration.ToString() + "\r\n";



            //Meter_size
            Meter_Size = ResponseBuffer[45];
            TextData = TextData + "Meter_Size: " + Meter_Size.ToString() + "\r\n";



            //Volume_Per_LED_Pulse
            byte[] e = { ResponseBuffer[49], ResponseBuffer[48], ResponseBuffer[47], ResponseBuffer[46] };
            Volume_Per_LED_Pulse = BitConverter.ToUInt32(e, 0) / 65536.0;
            TextData = TextData + "Volume_Per_LED_Pulse: " + Volume_Per_LED_Pulse.ToString() + " ml\r\n";


            //Volume_Per_pulse
            byte[] f = { ResponseBuffer[53], ResponseBuffer[52], ResponseBuffer[51], ResponseBuffer[50] };
            // Sign and magnitude rather than two's complement: the top bit gives the sign and the
            // low 31 bits the size. So bytes 80 01 00 00 give -1.0, and 00 01 00 00 give 1.0.
            int rawVolume = BitConverter.ToInt32(f, 0);
            if (rawVolume < 0)
            {

                // Clears the sign bit so only the 31-bit magnitude is scaled before it is negated;
                // without the mask, the two's-complement value would be divided instead.
                rawVolume = rawVolume & (0x7FFFFFFF);
                Volume_Per_pulse = -(Convert.ToDouble(rawVolume) / 65536.0);

            }
            else    //Nicht negativ
            {
                // The sign bit is already clear in this branch, so the mask leaves the value
                // unchanged.
                rawVolume = rawVolume & (0x7FFFFFFF);
                Volume_Per_pulse = (Convert.ToDouble(rawVolume) / 65536.0);

            }


            TextData = TextData + "Volume_Per_pulse: " + Volume_Per_pulse.ToString() + " ml\r\n";




            //Offset_Factor
            byte[] g = { ResponseBuffer[57], ResponseBuffer[56], ResponseBuffer[55], ResponseBuffer[54] };
            Offset_Factor = BitConverter.ToUInt32(g, 0).ToString();
            TextData = TextData + "Offset_Factor: " + Offset_Factor.ToString() + "\r\n";



            //Offset_Time
            Offset_Time = ResponseBuffer[58];
            TextData = TextData + "Offset_Time: " + Offset_Time.ToString() + "\r\n";


            //A_CRC
            A_CRC = (ResponseBuffer[59] * 256 + ResponseBuffer[60]); //2 Byte in int ausrechnen
            TextData = TextData + "A_CRC: " + A_CRC.ToString() + "\r\n";
        }
    }
}
