/*
 * Decodes a read-command response buffer with a fixed layout into public fields, and builds
 * TextData as one readable line per field, starting with the first 21 bytes as spaced hex. The
 * constructor does all the work in one pass in buffer order. Single bytes are copied as they are,
 * four-byte fields are read most significant byte first, and the two-byte A_CRC is built high byte
 * first.
 */
using System;

namespace SIRTCOM
{
    /// <summary>
    ///   This class interpretes the answer of a  read command on a device.
    /// </summary>
    [System.Runtime.InteropServices.Guid("3DD2D221-2C5E-4AE9-9F41-62DE66996A71")]
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
    public class BUP
    {
        //RawData Block
        public String HexData { get; protected set; }

        private byte[] RawData;                 //Rohwert von sirt
        public String TextData;                 //alle ausgelesenen Telegramme in lesbarer Form

        //Telegram Block
        public byte RSSI;
        public byte AppCODE;
        public int Counter;
        public String RadioAdr;
        public String Billing_Volume;

        public byte Alarm;
        public int A_CRC;

        /// <summary>    Default Constructor   </summary>
        public BUP(byte[] ResponseBuffer)
        {
            RawData = ResponseBuffer;

            //************************
            //Antwort aufbereiten
            //************************
            HexData = BitConverter.ToString(ResponseBuffer).Replace("-", " ").Substring(0, 63);
            TextData = "HexData: " + HexData + "\r\n";

            //RSSI

            RSSI = ResponseBuffer[2];
            TextData = TextData + "RSSI: " + RSSI.ToString() + "\r\n";


            //AppCODE

            AppCODE = ResponseBuffer[8];
            TextData = TextData + "AppCODE : " + AppCODE.ToString() + "\r\n";


            //Counter

            Counter = ResponseBuffer[9];
            TextData = TextData + "Counter : " + Counter.ToString() + "\r\n";



            //RadioAdr

            byte[] b = { ResponseBuffer[13], ResponseBuffer[12], ResponseBuffer[11], ResponseBuffer[10] };
            RadioAdr = BitConverter.ToUInt32(b, 0).ToString();
            TextData = TextData + "RadioAdr : " + RadioAdr.ToString() + "\r\n";



            //Billing_Volume

            byte[] c = { ResponseBuffer[17], ResponseBuffer[16], ResponseBuffer[15], ResponseBuffer[14] };
            Billing_Volume = BitConverter.ToUInt32(c, 0).ToString();
            TextData = TextData + "Billing_Volume : " + Billing_Volume.ToString() + "\r\n";

            //Alarm
            Alarm = ResponseBuffer[18];
            TextData = TextData + "Alarm : " + Alarm.ToString() + "\r\n";

            // Example: bytes 0x12, 0x34 give 4660.
            A_CRC = (ResponseBuffer[19] * 256 + ResponseBuffer[20]); //2 Byte in int ausrechnen
            TextData = TextData + "A_CRC : " + A_CRC.ToString() + "\r\n";
        }
    }
}
