// Stand-in for FTDI's D2XX .NET wrapper FTD2XX_NET, which no registry here serves: no driver and no
// USB. It plays the adapters named by FTD2XX_DEVICES (descriptions separated by ';'; unset, one
// "CI-1 V1.0"; "none", none) and, on the cable of an opened one, an ECI3 transmitter with 64 KiB of
// memory that starts in boot mode and answers the checksummed frames that Comm sends. A reply
// reaches the host in USB packets of at most 62 data bytes, one more with each poll.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED }
        public enum FT_DATA_BITS : byte { FT_BITS_8 = 8 }
        public enum FT_STOP_BITS : byte { FT_STOP_BITS_2 = 2 }
        public enum FT_PARITY : byte { FT_PARITY_NONE = 0 }

        // The adapter opened last, so that a test can read the line settings made on it.
        public static FTDI LastOpened;

        public UInt32 BaudRate;
        public FT_DATA_BITS DataBits;
        public FT_STOP_BITS StopBits;
        public FT_PARITY Parity;
        public bool DTR, RTS;
        public byte BitMask, BitMode;

        private bool Open = false;
        private bool OperatingMode = false;
        private byte[] Memory = new byte[0x10000];
        private List<byte> Answer = new List<byte>();
        private int Arrived = 0;

        public FT_STATUS OpenByDescription(string description)
        {
            string devices = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "CI-1 V1.0";
            if (Array.IndexOf(devices.Split(';'), description) < 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            Open = true;
            LastOpened = this;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            FT_STATUS status = Status();
            Open = false;
            return status;
        }

        private FT_STATUS Status()
        {
            if (Open)
                return FT_STATUS.FT_OK;
            else
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetBaudRate(UInt32 baudRate)
        {
            if (Open) BaudRate = baudRate;
            return Status();
        }

        public FT_STATUS SetDataCharacteristics(FT_DATA_BITS dataBits, FT_STOP_BITS stopBits, FT_PARITY parity)
        {
            if (Open) { DataBits = dataBits; StopBits = stopBits; Parity = parity; }
            return Status();
        }

        public FT_STATUS SetDTR(bool enable)
        {
            if (Open) DTR = enable;
            return Status();
        }

        public FT_STATUS SetRTS(bool enable)
        {
            if (Open) RTS = enable;
            return Status();
        }

        public FT_STATUS SetBitMode(byte mask, byte mode)
        {
            if (Open) { BitMask = mask; BitMode = mode; }
            return Status();
        }

        public FT_STATUS GetRxBytesAvailable(ref UInt32 rxBytes)
        {
            if (Open)
            {
                Arrived = Math.Min(Arrived + 62, Answer.Count);
                rxBytes = (UInt32)Arrived;
            }
            return Status();
        }

        public FT_STATUS Read(byte[] buffer, UInt32 toRead, ref UInt32 bytesRead)
        {
            if (Open)
            {
                bytesRead = Math.Min(toRead, (UInt32)Arrived);
                Answer.CopyTo(0, buffer, 0, (int)bytesRead);
                Answer.RemoveRange(0, (int)bytesRead);
                Arrived -= (int)bytesRead;
            }
            return Status();
        }

        public FT_STATUS Write(byte[] buffer, UInt32 toWrite, ref UInt32 bytesWritten)
        {
            if (Open)
            {
                bytesWritten = toWrite;
                Answer.AddRange(ECI3(buffer.Take((int)toWrite).ToArray()));
            }
            return Status();
        }

        // The ECI3 takes each written frame whole. It answers only a frame whose bytes, checksum
        // included, sum to 0 modulo 256, in boot mode only the switch 5A A6 to operating mode, and
        // no read or write that runs past the end of its memory.
        private List<byte> ECI3(byte[] frame)
        {
            List<byte> answer = new List<byte>();
            if (frame.Length < 2 || frame.Sum(b => b) % 0x100 != 0)
                return answer;
            if (frame.Length == 2 && frame[0] == 0x5A)
            {
                OperatingMode = true;
                answer.AddRange(frame);
                return answer;
            }
            if (!OperatingMode || frame.Length < 4)
                return answer;
            int Adresse = frame[1] + frame[2] * 0x100;
            int n = frame[3];
            if (frame[0] == 0x03 && frame.Length == 4)
            {
                // 03 lo hi cs: restart, answers the same frame
                answer.AddRange(frame);
                return answer;
            }
            else if (Adresse + n > Memory.Length)
                return answer;
            else if (frame[0] == 0x01 && frame.Length == 5)
            {
                // 01 lo hi n cs: answers 01 lo hi n and the n bytes from the address
                answer.AddRange(frame.Take(4));
                for (int i = 0; i < n; i++)
                    answer.Add(Memory[Adresse + i]);
            }
            else if (frame[0] == 0x02 && frame.Length == n + 5)
            {
                // 02 lo hi n data cs: stores the n bytes at the address, answers n
                for (int i = 0; i < n; i++)
                    Memory[Adresse + i] = frame[4 + i];
                answer.Add((byte)n);
            }
            else
                return answer;
            answer.Add((byte)(0x100 - answer.Sum(b => b) % 0x100));
            return answer;
        }
    }
}
