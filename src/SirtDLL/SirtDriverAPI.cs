/*
 * Wraps a native SIRT driver DLL for managed callers. SirtFunc declares the P/Invoke entry points,
 * the Pack=1 structs and classes mirror the native byte layouts, and SirtInterface turns
 * string-array parameters into native arguments. Every wrapper except GetDLLVersion parses its
 * strings, calls one native function, stores the 16-bit return in _lastErrocode and maps its low
 * byte through MakeErrorMessage. As a result, LastErrocode and LastErrorMessage describe the
 * latest call on that instance. Tools turns hex text into bytes for telegrams and keys, and two
 * helpers derive a radio address or a number from an 8-digit serial.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SirtDLL
{
    public static class Tools
    {
        /// <summary>
        /// Turns a hex string into bytes, two characters per byte, with the first character as the
        /// high nibble: "1F0A" gives {0x1F, 0x0A}. An empty string gives an empty array; an odd
        /// length throws before anything is converted.
        /// </summary>
        public static byte[] StringToByteArrayFastest(String hexstring)
        {
            if (hexstring.Length % 2 == 1) 
                throw new Exception("The binary key '" + hexstring + "' cannot have an odd number of digits");
            byte[] arr = new byte[hexstring.Length >> 1];
            int limit=hexstring.Length;
 
            for (int i = 0; i < limit >> 1; ++i)
           { 
              arr[i] = (byte)((GetHexVal(hexstring[i << 1]) << 4) + (GetHexVal(hexstring[(i << 1) + 1])));
           }
           return arr;
        }

        /// <summary>
        /// Maps one hex digit to its value by character code. Codes below 58 subtract 48 ('7' gives
        /// 7), codes below 97 subtract 55 ('C' gives 12), and the rest subtract 87 ('c' gives 12).
        /// </summary>
        public static int GetHexVal(char hex) 
        {
        int val = (int)hex;
        return val - (val < 58 ? 48 : (val < 97 ? 55 : 87));
        }
    } 

    public class SirtInterface
    {
        /// <summary>
        /// Sizes of the fixed command and response arrays. The SizeConst of each marshaled buffer
        /// below uses them, so changing them changes the native layout.
        /// </summary>
        public const int SirtCMaxNumberOfResponseData = 246;
        public const int SirtCMaxCmdBufferLength = 246;

        public const int SirtOpenCtrl00Usb = 0x20;
        public const int SirtOpenCtrl00Bt = 0x41;

        /// <summary>
        /// Starts with "no error" so LastErrorMessage has a value before any call; LastErrocode
        /// starts at 0.
        /// </summary>
        public SirtInterface()
        {
            _lastErrorMessage = "no error";
        }

        /// <summary>
        /// Native status codes: SirtDllAck is 0 and each following member is one more, up to
        /// SirtErrorOutofmemory at 14, while SirtErrorResponseBuffer is set to 0xFF. Wrappers cast
        /// only the low byte of a native return to this type.
        /// </summary>
        public enum SirtResponse :int
        {
            SirtDllAck,                       
            SirtErrorUsbBluetoothFailure,
            SirtErrorDevnameAcccodeNomatch,
            SirtErrorBupOrSemiStackempty,
            SirtErrorBupOrSemiStackoverflow,
            SirtErrorNomoreSemiInstack,
            SirtErrorPamStackFull,
            SirtErrorPamStackEmpty,			
            SirtErrorCrcFailure,
            SirtErrorTimeout,                 
            SirtErrorNotOpen,                 
            SirtErrorAlreadyOpen,             
            SirtErrorWriteFailed,	
            SirtErrorReadError,               
            SirtErrorOutofmemory,	
            SirtErrorResponseBuffer= 0xFF
            
        }
        /// <summary>
        /// Full 16-bit return of the latest native call, including any high byte that
        /// MakeErrorMessage ignores.
        /// </summary>
        int _lastErrocode;
        public int LastErrocode { get { return _lastErrocode; } } 
        String _lastErrorMessage;
        public String LastErrorMessage { get { return _lastErrorMessage; } }


        //##############################################################################################################################################################
        //	Helper INTERFACE implementation for Managed code -> C# 
        //##############################################################################################################################################################
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack = 1)]
        public class SirtCryptKey
        {
           // C++ : typedef BYTE AES_Key[16];
           // So, in the LayoutKind.Sequential struct, use:
           [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
           public  byte[] key;

           /// <summary>
           /// Leaves key null; WritePam then either keeps it null or assigns a 16-byte array.
           /// </summary>
           public SirtCryptKey()
           {
           }                
        }
	    /// <summary>
	    /// Two bytes filled by SIRT_Activate_SIRT; Pack=1 keeps them adjacent with no padding.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=1)]
        public struct SirtReponse2Bytes
        {
            public byte P12_01;
            public byte P12_02;
        }

	    /// <summary>
	    /// Five-byte version reply: P12 followed by the four version bytes that GetSirtVersion
	    /// joins with dots.
	    /// </summary>
	    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=1)]
	    public struct SirtSResVersion
		{			
			[MarshalAs(UnmanagedType.U1)]
            public byte P12;				
			[MarshalAs(UnmanagedType.U1)]
            public byte VS0;				
            [MarshalAs(UnmanagedType.U1)]
            public byte VS1;				
            [MarshalAs(UnmanagedType.U1)]
            public byte VS2;				
            [MarshalAs(UnmanagedType.U1)]
            public byte VS3;
		}

        /// <summary>
        /// Response record of 1 + 246 = 247 bytes: P12_01 followed by a ResponseBuffer of
        /// SirtCMaxNumberOfResponseData bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=1)]
        public struct SirtsResRec
        {
            [MarshalAs(UnmanagedType.U1)]
            public byte P12_01;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SirtInterface.SirtCMaxNumberOfResponseData)]
            public byte[] ResponseBuffer;
        }

        /// <summary>
        /// Length byte plus a 246-byte command, passed by value to SIRT_Write_PAM. WritePam
        /// allocates CMD at the full size to match SizeConst.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto, Pack=1)]
        public struct SirtsWritePamCmd
        {
            [MarshalAs(UnmanagedType.U1)]
            public byte Length;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SirtInterface.SirtCMaxCmdBufferLength)]
            public byte[] CMD;
        }

        /// <summary>
        /// A class rather than a struct, so that SIRT_SendTransparent, marked [In, Out], can write
        /// lengthACK and ResponseBuffer back into the same object. The layout is lengthCMD,
        /// CMD[246], lengthACK, ResponseBuffer[246].
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack = 1)]
        public class SirtTransparentCmd
        {
            [MarshalAs(UnmanagedType.U1)]
            public byte lengthCMD;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SirtInterface.SirtCMaxCmdBufferLength)]
            public byte[] CMD;

            [MarshalAs(UnmanagedType.U1)]
            public byte lengthACK;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SirtInterface.SirtCMaxCmdBufferLength)]
            public byte[] ResponseBuffer;
        }

        #region SirtDLL functions

        public static class SirtFunc
        {
            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_GetDLLVersion")]
            public static extern System.IntPtr SIRT_GetDLLVersion();         // !!! Result is a WCHAR* !!! -> better IntPtr

            /// <summary>
            /// Returns a 16-bit status; the wrappers keep it whole in _lastErrocode and map its low
            /// byte to SirtResponse.
            /// </summary>
            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Open")]
            public static extern UInt16 SIRT_Open(byte comPort, byte ctrl00, UInt16 interfaceTimeout, out byte p12);

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Close")]
            public static extern UInt16 SIRT_Close(out byte p12);

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Activate_SIRT")]
            public static extern UInt16 SIRT_Activate_SIRT(byte modul1, byte modul2, byte actTimeout, out SirtReponse2Bytes sirtActivate);

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Deactivate_SIRT")]
            public static extern UInt16 SIRT_Deactivate_SIRT(out byte p12);

            /// <summary>
            /// Takes a raw pointer, so the caller needs an unsafe context and a fixed location,
            /// which GetSirtVersion provides with a local struct.
            /// </summary>
            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Get_Version")]
            public static extern unsafe UInt16 SIRT_Get_Version(SirtSResVersion* sirtSResVersion);  

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Get_REC")]
            public static extern UInt16 SIRT_Get_REC(byte recParameter, out SirtsResRec sirtsResRec);

	        // pPAMCMD muss nullptr sein wenn nLen=0
            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Write_PAM")]
            public static extern UInt16 SIRT_Write_PAM(byte p811, byte p812, UInt32 adr, SirtsWritePamCmd sirtsWritePamCmd, byte level, UInt32 pin, byte[] key, out byte p12);

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_Read_PAMreg")]
            public static extern UInt16 SIRT_Read_PAMreg(byte p82_1, byte p82_2, UInt32 adr, out SirtsResRec sirtsResRec);

            [DllImport("SIRT_Driver_Win32_PC.dll", EntryPoint = "SIRT_SendTransparent")]
            public static extern UInt16 SIRT_SendTransparent([In, Out] SirtTransparentCmd sirtTransparentCmd);

            /// <summary>
            /// Unlike the other imports, declared Cdecl; both arrays are passed as pointers to
            /// their data.
            /// </summary>
            [DllImport("SIRT_Driver_Win32_PC.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SIRT_Decrypt")]
            public static extern UInt16 SIRT_Decrypt(byte[] cryptBuffer, byte[] cryptKey);

        }

        #endregion

        #region WrapperFuntions for SirtDLL for C++

        /// <summary>
        /// Reads the version text as UTF-16 from the pointer the DLL returns; LastErrocode and
        /// LastErrorMessage are not changed.
        /// </summary>
        public string GetDLLVersion()
        {
            IntPtr ptr = SirtInterface.SirtFunc.SIRT_GetDLLVersion();
            return Marshal.PtrToStringUni(ptr);
        }

        /// <summary>
        /// Expects sParameter[0..2] as decimal port, control byte and timeout. A value that is not
        /// numeric or is out of range throws in Convert before the native call, leaving the error
        /// state as it was.
        /// </summary>
        public int OpenPort(string[] sParameter, out byte p12)
        {
            byte comPort = Convert.ToByte(sParameter[0]);
            byte ctrl00 = Convert.ToByte(sParameter[1]);
            UInt16 interfaceTimeout = Convert.ToUInt16(sParameter[2]);      

            _lastErrocode = SirtInterface.SirtFunc.SIRT_Open(comPort, ctrl00, interfaceTimeout, out p12);
            // Only the low byte picks the message; a code outside the enum matches no case and
            // leaves the previous message in place.
            MakeErrorMessage((SirtInterface.SirtResponse) (_lastErrocode & 0xFF));

            return _lastErrocode;
        }

        public int ClosePort(out byte p12)
        {
            _lastErrocode = SirtInterface.SirtFunc.SIRT_Close(out p12);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));
            return _lastErrocode;
        }


        /// <summary>
        /// Three decimal strings become the two module bytes and the activation timeout; the two
        /// reply bytes come back in sirtActivate.
        /// </summary>
        public int ActivateSirt(string[] sParameter, out SirtInterface.SirtReponse2Bytes sirtActivate)
        {
            byte modul1 = Convert.ToByte(sParameter[0]);
            byte modul2 = Convert.ToByte(sParameter[1]);
            byte actTimeout = Convert.ToByte(sParameter[2]);

            _lastErrocode = SirtInterface.SirtFunc.SIRT_Activate_SIRT(modul1, modul2, actTimeout, out sirtActivate);
            MakeErrorMessage((SirtInterface.SirtResponse) (_lastErrocode & 0xFF));

            return _lastErrocode;
        }

        public int DeActivateSirt(out byte p12)
        {
            _lastErrocode = SirtInterface.SirtFunc.SIRT_Deactivate_SIRT(out p12);
            MakeErrorMessage((SirtInterface.SirtResponse) (_lastErrocode & 0xFF));

            return _lastErrocode;
        }

        public unsafe string GetSirtVersion()
        {
            SirtSResVersion sirtSResVersion=new SirtSResVersion {VS0 = 0, VS1 = 0, VS2 = 0, VS3 = 0};
   
            _lastErrocode = SirtInterface.SirtFunc.SIRT_Get_Version(&sirtSResVersion);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));

            String sirtVersion = sirtSResVersion.VS0.ToString() + "." + sirtSResVersion.VS1.ToString() + "." + sirtSResVersion.VS2.ToString() + "." + sirtSResVersion.VS3.ToString(); 
            return sirtVersion;
        }

        /// <summary>
        /// Only sParameter[0] is read, as a decimal byte.
        /// </summary>
        public int GetRec(string[] sParameter, out SirtInterface.SirtsResRec sirtsResRec)
        {
            byte recParameter = Convert.ToByte(sParameter[0]); 

            _lastErrocode = SirtInterface.SirtFunc.SIRT_Get_REC(recParameter, out sirtsResRec);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));
            return _lastErrocode;
        }

        /// <summary>
        /// Expects seven strings and trims each one inside the caller's array. Index 3 is a hex
        /// telegram whose first byte is the length and the rest the command. Indexes 0, 1, 2, 4 and
        /// 5 are hex numbers, and index 6 is an optional hex key.
        /// </summary>
        public int WritePam(string[] sParameter, out byte p12)
        {
            sParameter[0] = sParameter[0].Trim();
            sParameter[1] = sParameter[1].Trim();
            sParameter[2] = sParameter[2].Trim();
            sParameter[3] = sParameter[3].Trim();
            sParameter[4] = sParameter[4].Trim();
            sParameter[5] = sParameter[5].Trim();
            sParameter[6] = sParameter[6].Trim();

            //sParameter[3] enthält die Daten von sirt im HEX Format
            byte[] mtelegrammToWrite = Tools.StringToByteArrayFastest(sParameter[3]);
            SirtInterface.SirtsWritePamCmd sirtsWritePamCmd = new SirtInterface.SirtsWritePamCmd { CMD = new byte[SirtCMaxCmdBufferLength] };
            // Example: "03AABBCC" gives Length 3 and a CMD starting AA BB CC. An empty telegram
            // throws on index 0, and more than 247 bytes throws in Array.Copy.
            sirtsWritePamCmd.Length = mtelegrammToWrite[0];
            Array.Copy(mtelegrammToWrite, 1, sirtsWritePamCmd.CMD, 0, mtelegrammToWrite.Length - 1);

            byte p811 = Convert.ToByte(sParameter[0],16);
            byte p812 = Convert.ToByte(sParameter[1], 16);
            UInt32 adr = Convert.ToUInt32(sParameter[2], 16);

            byte level = Convert.ToByte(sParameter[4], 16);
            UInt32 pin = Convert.ToUInt32(sParameter[5], 16);
            var sirtCryptKey = new SirtCryptKey();

        
            // An empty key passes null to the DLL. Otherwise the key bytes fill the 16-byte array
            // from the start: shorter keys leave the remaining bytes at zero, and longer ones
            // throw in Array.Copy.
            if (String.IsNullOrEmpty(sParameter[6]))
            {
                sirtCryptKey.key = null; // sirtKey.key muss null bleiben 
            }
            else
            {
                byte[] mtelegrammToWritePamAesByte = Tools.StringToByteArrayFastest(sParameter[6]);
                sirtCryptKey.key = new byte[16];
                Array.Copy(mtelegrammToWritePamAesByte, 0, sirtCryptKey.key, 0, mtelegrammToWritePamAesByte.Length);
            }
            _lastErrocode = SirtInterface.SirtFunc.SIRT_Write_PAM(p811, p812, adr, sirtsWritePamCmd, level, pin, sirtCryptKey.key, out p12);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));
            return _lastErrocode;

        }

        /// <summary>
        /// Unlike WritePam, the two leading parameters are parsed as decimal, while the address is
        /// parsed as hex.
        /// </summary>
        public int ReadPamReg(string[] sParameter, out SirtInterface.SirtsResRec sirtsResRec)
        {
            byte recParameter1 = Convert.ToByte(sParameter[0]);
            byte recParameter2 = Convert.ToByte(sParameter[1]);
            UInt32 adr = Convert.ToUInt32(sParameter[2], 16); 

            _lastErrocode = SirtInterface.SirtFunc.SIRT_Read_PAMreg(recParameter1, recParameter2, adr, out sirtsResRec);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));
            return _lastErrocode;
        }

        /// <summary>
        /// sParameter[0] is the decimal command length and sParameter[1] the command as hex, copied
        /// to the start of CMD; more than 246 bytes throws. The DLL fills lengthACK and
        /// ResponseBuffer in the same object, which is handed back through the out parameter.
        /// </summary>
        public int SendTransparent(string[] sParameter, out SirtInterface.SirtTransparentCmd sirtTransparentCmd)
        {
            SirtTransparentCmd mSirtTransparentCmd = new SirtTransparentCmd(){ CMD = new byte[SirtCMaxCmdBufferLength], ResponseBuffer = new byte[SirtCMaxCmdBufferLength] };

            mSirtTransparentCmd.lengthCMD = Convert.ToByte(sParameter[0]);
            byte[] mtmpBufferAES = Tools.StringToByteArrayFastest(sParameter[1]);
            Array.Copy(mtmpBufferAES, 0, mSirtTransparentCmd.CMD, 0, mtmpBufferAES.Length);

            _lastErrocode = SirtInterface.SirtFunc.SIRT_SendTransparent(mSirtTransparentCmd);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));

            sirtTransparentCmd = mSirtTransparentCmd; 
      
            return _lastErrocode;
        }

        /// <summary>
        /// Passes both arrays to the DLL as they are and records the status like the other
        /// wrappers.
        /// </summary>
        public int SirtDecrypt(byte[] buffer, byte[] key)
        {
            _lastErrocode = SirtInterface.SirtFunc.SIRT_Decrypt(buffer, key);
            MakeErrorMessage((SirtInterface.SirtResponse)(_lastErrocode & 0xFF));
            return _lastErrocode;
        }

        /// <summary>
        /// Sets _lastErrorMessage for a listed code and returns it. The switch has no default, so
        /// an unlisted value keeps the earlier text.
        /// </summary>
        private string MakeErrorMessage(SirtResponse errorCode)
        {
            switch (errorCode)
        	{
                case SirtResponse.SirtDllAck:
                    _lastErrorMessage = "no error";
                    break;
                case SirtResponse.SirtErrorUsbBluetoothFailure:
                    _lastErrorMessage = "Usb or Bluetooth Failure";
                    break;
                case SirtResponse.SirtErrorDevnameAcccodeNomatch:
                    _lastErrorMessage = "Device Name Access Code No Match";
                    break;
                case SirtResponse.SirtErrorBupOrSemiStackempty:
                    _lastErrorMessage = "Bup Or Semi Stack empty";
                    break;
                case SirtResponse.SirtErrorBupOrSemiStackoverflow:
                    _lastErrorMessage = "Bup Or Semi Stackoverflow";
                    break;
                case SirtResponse.SirtErrorNomoreSemiInstack:
                    _lastErrorMessage = "No more Semi In stack";
                    break;
                case SirtResponse.SirtErrorPamStackEmpty:
                    _lastErrorMessage = "Pam Stack Empty";
                    break;
                case SirtResponse.SirtErrorPamStackFull:
                    _lastErrorMessage = "Pam Stack Full";
                    break;
                case SirtResponse.SirtErrorReadError:
                    _lastErrorMessage = "Read Error";
                    break;
                case SirtResponse.SirtErrorTimeout:
                    _lastErrorMessage = "Timeout";
                    break;
                case SirtResponse.SirtErrorNotOpen:
                    _lastErrorMessage = "Not Open";
                    break;
                case SirtResponse.SirtErrorAlreadyOpen:
                    _lastErrorMessage = "Already Open";
                    break;
                case SirtResponse.SirtErrorOutofmemory:
                    _lastErrorMessage = "Out of memory";
                    break;
                case SirtResponse.SirtErrorResponseBuffer:
                    _lastErrorMessage = "Response Buffer";
                    break;
                case SirtResponse.SirtErrorCrcFailure:
                    _lastErrorMessage = "CrcFailure";
                    break;
		        case SirtResponse.SirtErrorWriteFailed:
                    _lastErrorMessage = "Write Failed";
                    break;
           }
            return _lastErrorMessage;
        }
        /// <summary>
        /// Converts the 8-digit serial number of the device (like 99040163) into a Radio Address
        /// </summary>
        /// <param name="serialnr"></param>
        /// <returns></returns>
        public string ConvertSerialNrToRadioAdress(string serialnr)
        {
            // Any length other than 8 returns "0", as does a substring that Int64.Parse rejects.
            if (serialnr.Length == 8)
            {
                try
                {
                    // Digits 4 to 7 are taken as they are, digits 0 to 1 are multiplied by 10000,
                    // and digits 2 to 3 are ignored. The offset is then added and the sum is
                    // written as 8 uppercase hex digits: 99040163 gives 990163, then 4290990163,
                    // then "FFC35053".
                    Int64 number = Int64.Parse(serialnr.Substring(4, 4));
                    number = number + (Int64.Parse(serialnr.Substring(0, 2)) * 10000);
                    number = number + 4290000000;
                    string mRadioAdress = number.ToString("X8");
                    return mRadioAdress;                    
                }
                catch 
                {
                    return "0";
                }
            }
            else
                return "0";
        }
        /// <summary>
        /// Same digit selection as ConvertSerialNrToRadioAdress but without the offset, returned as
        /// decimal text: 99040163 gives "990163". A wrong length or unparsable digits give "0".
        /// </summary>
        public string ConvertSerialNrToFabnr(string serialnr)
        {
            if (serialnr.Length == 8)
            {
                try
                {
                        Int64 number = Int64.Parse(serialnr.Substring(4, 4));
                        number = number + (Int64.Parse(serialnr.Substring(0, 2)) * 10000);
                        string mFabNr = number.ToString();
                        return mFabNr;                    
                }
                catch
                {
                    return "0";
                }
            }
            else
                return "0";
	    }

        #endregion    
    }

}
