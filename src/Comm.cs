using System;
using System.Linq;
using FTD2XX_NET;

namespace Configurator
{
    class Comm
    {
        FTDI.FT_STATUS ftStatus;

        // FTDI class object
        FTDI myFtdiDevice = new FTDI();

        private bool DeviceOpen = false;                // if the interface open = true

        private UInt32 NumBytesSent;
        private int StartAdresse = 0;

        public byte[] RxBuffer = new byte[256];
        public byte[] CommBuffer = new byte[0x10000];
        public UInt32 Length = 0;
        private UInt32 RxBytes = 0;

        private bool StatusECI3 = false;

        public Comm()
        {
        }

        // ***********************************************************
        // MANAGEMENT OF INTERFACE
        // ***********************************************************
        // Opening a port for comm. via serial adapter
        public bool InterfaceOpen()
        {
            // Opens the first adapter whose USB description matches. Each later setup step runs
            // only if every earlier step returned FT_OK, so ftStatus holds the first failure.
            ftStatus = myFtdiDevice.OpenByDescription("CI-1 V1.0");
            /* if interface opened successfuly setup baud rate, time-outs etc. */
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                ftStatus = myFtdiDevice.SetBaudRate(9600);
            }

            // set Data bits - 8, Stop bits - 2, Parity - none
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                // The link runs at 9600 baud with 8 data bits, 2 stop bits and no parity.
                ftStatus = myFtdiDevice.SetDataCharacteristics(
                        FTDI.FT_DATA_BITS.FT_BITS_8,
                        FTDI.FT_STOP_BITS.FT_STOP_BITS_2,
                        FTDI.FT_PARITY.FT_PARITY_NONE);
            }

            // Set the drive high to charge the 6. capacitor
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                ftStatus = myFtdiDevice.SetDTR(true);
            }

            // DeviceOpen is true only when every step, including raising DTR, succeeded. Else the
            // adapter is closed again, so that a later open finds it free.
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                DeviceOpen = true;
                return true;
            }
            else
            {
                myFtdiDevice.Close();
                DeviceOpen = false;
                return false;
            }
        }

        // The ECI3 is used in a 2 wire bus system - so the driver must 
        // be set to the interface
        // bit 5 = 1 - reset the Tx driver and enable the Rx driver
        // bit 4 =0 - the rx driver is isolated during Tx burst
        public bool Set2Wire()
        {
            // This is CBUS bit-bang mode (0x20). In the mask the high nibble sets pin direction
            // and the low nibble sets pin level, so 0x11 makes pin 0 an output and drives it high.
            ftStatus = myFtdiDevice.SetBitMode(0x11, 0x20);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // The ECI3 is used in a 3 wire bus system - so the driver must 
        // be set to the interface
        // bit 5 = 0 - reset the Tx driver and enable the Rx driver
        // To comm via this interface we must reset the TxDriver and reacivate
        // it after end comm.
        public bool Set3Wire()
        {
            // Same pin 0 as an output as in Set2Wire, but driven low (0x10).
            ftStatus = myFtdiDevice.SetBitMode(0x10, 0x20);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Set the drive low to discharge the 6. capacitor
        public bool ClrDTR()
        {
            ftStatus = myFtdiDevice.SetDTR(false);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Set the drive high to charge the 6. capacitor
        public bool SetDTR()
        {
            ftStatus = myFtdiDevice.SetDTR(true);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Check if received data are correct
        public bool CheckSumme(uint ByteZahl)
        {
            int i, Summe = 0;
            if (ByteZahl > 0)
            {
                for (i = 0; i < ByteZahl - 1; i++)
                {
                    Summe += RxBuffer[i];
                }

                // (~Summe + 1) is -Summe. Masking with 0xFF gives the byte to compare.
                Summe = (~Summe + 1) & 0xFF;
            }
            else
            {
                return false;
            }
            if (Summe == RxBuffer[ByteZahl - 1])
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Read of the Rx Buffer from the interface
        // return of the function is true - no error
        // number of received byte is saved in the field Length
        public bool ReadInterface()
        {
            ftStatus = myFtdiDevice.GetRxBytesAvailable(ref RxBytes);
            if (RxBytes > 0)
            {
                // Length is taken from the bytes-available count before Read. Callers use it as
                // the frame length, so a frame must fit in RxBuffer's 256 bytes.
                Length = RxBytes;
                ftStatus = myFtdiDevice.Read(RxBuffer, RxBytes, ref RxBytes);
            }
            else
            {
                Length = 0;
            }
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // protocol for the setup of the comm mode to the ECI3
        // sets the ECI3 device from boot mode to operational mode
        // wait until the ECI3 is in the mode (~ 200 ms)
        // read if the mode is ok
        // return true if everything is ok
        public bool SetCommMode()
        {
            // RTS is driven low before the 0x5A 0xA6 command. If that fails, nothing is sent, but
            // the reply is still polled.
            StatusECI3 = ResetBypass();

            if (StatusECI3)
            {
                byte[] dataBuffer = new byte[2];
                UInt32 length = 2;
                dataBuffer[0] = 0x5A;
                dataBuffer[1] = 0xA6;
                ftStatus = myFtdiDevice.Write(dataBuffer, length, ref NumBytesSent);
            }

            // The device needs about 200 ms to switch to operating mode. Reading earlier would
            // find no reply.
            System.Threading.Thread.Sleep(200);
            ReadInterface();
            bool StatusBool = false;
            // With no reply, Length stays 0 and the mode switch counts as failed.
            if (Length > 0)
            {
                StatusBool = CheckSumme(Length);
            }
            if (StatusBool == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Set the 6. capacitor for storing energy
        public bool SetBypass()
        {
            // Set the drive high to charge the 6. capacitor
            ftStatus = myFtdiDevice.SetRTS(true);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Reset if the 6. capacitor was charged
        public bool ResetBypass()
        {
            // Set the drive low to discharge the 6. capacitor
            ftStatus = myFtdiDevice.SetRTS(false);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // After loading data and checking them the ECI3 must recalculate the
        // fixed data in the memory - so the programm cost some time and is very
        // dependent from the number of parameter for the fixed data
        public bool NeuerStart(int StartAdresse)
        {
            // Sends only if the last FTDI call succeeded. The parameter StartAdresse hides the
            // field of the same name.
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                byte[] dataBuffer = new byte[4];
                int Summe = 0;
                UInt32 length;
                // Frame is 0x03, address low, address high, checksum. Example: address 0x1234
                // gives 03 34 12, which sums to 0x49, so the checksum is 0xB7.
                dataBuffer[0] = 0x03;
                dataBuffer[1] = Convert.ToByte(StartAdresse & 0xFF);
                dataBuffer[2] = Convert.ToByte(((StartAdresse / 0x100) & 0xFF));
                for (int i = 0; i < 3; i++)
                {
                    Summe += dataBuffer[i];
                }

                dataBuffer[3] = Convert.ToByte((~Summe + 1) & 0xFF);

                length = 4;

                ftStatus = myFtdiDevice.Write(dataBuffer, length, ref NumBytesSent);
            }

            System.Threading.Thread.Sleep(200);
            StatusECI3 = ReadInterface();
            // An empty reply keeps the read status, so it is not treated as a checksum failure.
            if (StatusECI3 && Length > 0)
            {
                StatusECI3 = CheckSumme(Length);
            }

            if (StatusECI3)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Protocol for the reading of data from the ECI3 transmitter
        // bytes to read for each instruction are < 0X80 - therfore
        // the read protocol can be reduced to 4 bytes
        private bool DatenLesen(int Adresse, int ByteToRead)
        {
            byte[] dataBuffer = new byte[5];
            int Summe = 0;
            UInt32 length;
            dataBuffer[0] = 0x01;
            dataBuffer[1] = Convert.ToByte(Adresse & 0xFF);
            dataBuffer[2] = Convert.ToByte(((Adresse / 0x100) & 0xFF));
            dataBuffer[3] = Convert.ToByte((ByteToRead & 0xFF));
            for (int i = 0; i < 4; i++)
            {
                Summe += dataBuffer[i];
            }

            dataBuffer[4] = Convert.ToByte((~Summe + 1) & 0xFF);

            length = 5;

            ftStatus = myFtdiDevice.Write(dataBuffer, length, ref NumBytesSent);

            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // receiption of data with check if the length is correct
        private void Receive(int Zahl_Bytes)
        {
            byte[] Empfang = new byte[RxBuffer.Length];
            UInt32 Empfangen = 0;
            // Polls up to 20 times with no delay between reads. It stops as soon as at least
            // Zahl_Bytes are buffered. Each read lands in RxBuffer from index 0, so the parts are
            // gathered in Empfang and handed back in RxBuffer and Length.
            for (int i = 0; i < 20; i++)
            {
                ReadInterface();
                Array.Copy(RxBuffer, 0, Empfang, Empfangen, Length);
                Empfangen += Length;
                if (Zahl_Bytes <= Empfangen)
                    break;
            }
            Array.Copy(Empfang, RxBuffer, Empfangen);
            Length = Empfangen;
        }

        // Read Data from ECI3: 
        // 5 Bytes bus protocoll and 4 byte read request protocol for each
        // transfer (128 bytes - this number is limited from ECI3) 
        // ECI3
        public bool ReadDaten(int Adresse, int ByteToRead)
        {
            int ActByteToRead = ByteToRead;
            int ActAdresse = Adresse;
            int PointerDataBuffer = 0;

            while (ActByteToRead != 0 && StatusECI3 == true)
            {
                if (ActByteToRead > 128)
                {
                    ActByteToRead = 128;
                }
                StatusECI3 = DatenLesen(ActAdresse, ActByteToRead);
                System.Threading.Thread.Sleep(200);
                if (StatusECI3 == false)
                    break;
                // The reply is the requested bytes plus 5 framing bytes: 4 header bytes before the
                // data and the checksum after it.
                Receive(ActByteToRead + 5);
                // The reply is accepted only if the checksum matches and the first byte echoes the
                // read command 0x01.
                if (CheckSumme(Length) == false || RxBuffer[0] != 0x01 || StatusECI3 == false)
                {
                    StatusECI3 = false;
                    break;
                }
                UInt32 AnzParamToCopy = Length;
                int p = 0;
                // Copies Length - 5 data bytes starting at RxBuffer[4], which skips the header and
                // leaves out the trailing checksum.
                while (AnzParamToCopy > 5)
                {
                    CommBuffer[PointerDataBuffer] = RxBuffer[4 + p++];
                    AnzParamToCopy--;
                    PointerDataBuffer++;
                }
                // ByteToRead holds the bytes still to read, and each full block moves the device
                // address on by 128.
                if (ByteToRead > 128)
                {
                    ActAdresse += 128;
                    ByteToRead -= 128;
                    ActByteToRead = ByteToRead;
                }
                else
                {
                    ActByteToRead = 0;
                }
            }
            if (StatusECI3 == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Frame is 0x02, address low, address high, length, data taken from CommBuffer at
        /// PointerDataBuffer, then checksum. The total is Length + 5 bytes. Example: 2 data bytes
        /// make a 7-byte frame.
        /// </summary>
        private bool DatenSchreiben(int Adresse, int Length, int PointerDataBuffer)
        {
            UInt32 ByteZahl = Convert.ToUInt32(Length + 4);
            byte[] DatenBuffer = new byte[ByteZahl + 1];
            DatenBuffer[0] = 0x02;
            DatenBuffer[1] = Convert.ToByte(Adresse & 0xFF);
            DatenBuffer[2] = Convert.ToByte(((Adresse / 0x100) & 0xFF));
            DatenBuffer[3] = Convert.ToByte((Length & 0xFF));
            for (int i = 0; i < Length; i++)
            {
                DatenBuffer[i + 4] = CommBuffer[i + PointerDataBuffer];
            }

            int Summe = 0;
            for (int i = 0; i < ByteZahl; i++)
            {
                Summe += DatenBuffer[i];
            }

            DatenBuffer[ByteZahl] = Convert.ToByte((~Summe + 1) & 0xFF);

            UInt32 length = ByteZahl + 1;
            ftStatus = myFtdiDevice.Write(DatenBuffer, length, ref NumBytesSent);
            if (ftStatus == FTDI.FT_STATUS.FT_OK)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Schreiben von Daten an den ECI3-Transmitter
        public bool Write(int WriteStartAddr, int WriteAmountByte)
        {
            StatusECI3 = SetCommMode();
            if (StatusECI3)
            {
                StatusECI3 = ResetBypass();
            }
            if (StatusECI3)
            {
                int PointerDataBuffer = 0;
                int Adresse = WriteStartAddr;
                int AmountByte = WriteAmountByte;
                while (AmountByte != 0 & StatusECI3 == true)
                {
                    if (AmountByte > 128)
                    {
                        AmountByte = 128;
                    }
                    if (AmountByte != 0)
                    {
                        StatusECI3 = DatenSchreiben(Adresse, AmountByte, PointerDataBuffer);
                        // The device gets 500 ms to store each block before its reply is read.
                        System.Threading.Thread.Sleep(500);
                        StatusECI3 = ReadInterface();
                        // The device acknowledges a block with a checksummed reply whose first
                        // byte equals the block length.
                        if (CheckSumme(Length) && RxBuffer[0] == AmountByte && StatusECI3 == true)
                        {
                            StatusECI3 = true;
                        }
                        else
                        {
                            StatusECI3 = false;
                        }
                    }
                    if (WriteAmountByte > 128)
                    {
                        Adresse += 128;
                        WriteAmountByte -= 128;
                        PointerDataBuffer += 128;
                    }
                    else
                    {
                        WriteAmountByte = 0;
                    }
                    AmountByte = WriteAmountByte;
                }
            }
            if (StatusECI3 == true)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        // Converting hex to byte
        private int TextToByte(char x)
        {
            int Buffer = -1;

            switch (x)
            {
                case '0':
                    Buffer = 0;
                    break;
                case '1':
                    Buffer = 1;
                    break;
                case '2':
                    Buffer = 2;
                    break;
                case '3':
                    Buffer = 3;
                    break;
                case '4':
                    Buffer = 4;
                    break;
                case '5':
                    Buffer = 5;
                    break;
                case '6':
                    Buffer = 6;
                    break;
                case '7':
                    Buffer = 7;
                    break;
                case '8':
                    Buffer = 8;
                    break;
                case '9':
                    Buffer = 9;
                    break;
                case 'A':
                    Buffer = 10;
                    break;
                case 'B':
                    Buffer = 11;
                    break;
                case 'C':
                    Buffer = 12;
                    break;
                case 'D':
                    Buffer = 13;
                    break;
                case 'E':
                    Buffer = 14;
                    break;
                case 'F':
                    Buffer = 15;
                    break;
            }
            return Buffer;
        }

        // File writing
        public bool FileSchreiben(System.IO.StreamReader sr)
        {
            int NaechsterAbschnitt = -1;
            int Adresse = 0;
            int Wert;
            int PointerDataBuffer = 0;
            bool StatusDatei = true;

            string str;
            str = sr.ReadLine();

            do
            {
                if (str[0] == '@')
                {
                    // Example: "@1A00" gives 0x1A00.
                    for (int i = 1; i < 5; i++)
                    {
                        Wert = TextToByte(str[i]);
                        if (i == 1)
                            Adresse += Wert * 0x1000;
                        if (i == 2)
                            Adresse += Wert * 0x100;
                        if (i == 3)
                            Adresse += Wert * 0x10;
                        if (i == 4)
                            Adresse += Wert;
                    }
                    str = sr.ReadLine();
                }
                while (str[0] != '@' && str[0] != 'q')
                {
                    for (int ByteHigh = 0; ByteHigh < str.Length; ByteHigh++)
                    {
                        Wert = TextToByte(str[ByteHigh]);
                        // Characters that are not hex digits, such as spaces, are skipped. A valid
                        // digit always starts a pair with the character after it.
                        if (Wert >= 0)
                        {
                            CommBuffer[PointerDataBuffer] = Convert.ToByte(Wert * 0x10);
                            Wert = TextToByte(str[ByteHigh + 1]);
                            CommBuffer[PointerDataBuffer] = Convert.ToByte(CommBuffer[PointerDataBuffer] + Convert.ToByte(Wert));
                            ByteHigh++;
                            PointerDataBuffer++;
                        }
                    }
                    str = sr.ReadLine();
                    // NaechsterAbschnitt 1 means another "@" section follows. 0 means 'q' was
                    // reached, which ends the outer loop.
                    if (str[0] == '@')
                    {
                        NaechsterAbschnitt = 1;
                    }
                    if (str[0] == 'q')
                    {
                        NaechsterAbschnitt = 0;
                    }
                }
                StatusECI3 = Write(Adresse, PointerDataBuffer);
                // A section that was not taken fails the whole file.
                if (StatusECI3 == false)
                {
                    StatusDatei = false;
                }
                // Each section is buffered from CommBuffer index 0, so the counters restart here.
                Adresse = 0;
                PointerDataBuffer = 0;
            }
            while (NaechsterAbschnitt != 0);
            return StatusDatei;
        }



    }
}
