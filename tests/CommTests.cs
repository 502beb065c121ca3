/*
 * Exercises each Comm operation on its own and then a full Program run, reading back through Comm
 * or through the FTDI object to confirm the effect. FTDI.LastOpened shows the line settings of the
 * device opened last. Setting FTD2XX_DEVICES to "none" makes InterfaceOpen fail, which is how the
 * tests produce a missing interface.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using FTD2XX_NET;
using Xunit;

// The tests share the stand-in's adapters and FTD2XX_DEVICES.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Configurator
{
    public class CommTests
    {
        public CommTests()
        {
            // xUnit builds a new instance for each test, so this clears any "none" left by an
            // earlier test before the next one opens the interface.
            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", null);
        }

        [Fact]
        public void InterfaceOpenSetsTheLine()
        {
            Comm comm = new Comm();
            Assert.True(comm.InterfaceOpen());
            FTDI ftdi = FTDI.LastOpened;
            Assert.Equal(9600u, ftdi.BaudRate);
            Assert.Equal(FTDI.FT_DATA_BITS.FT_BITS_8, ftdi.DataBits);
            Assert.Equal(FTDI.FT_STOP_BITS.FT_STOP_BITS_2, ftdi.StopBits);
            Assert.Equal(FTDI.FT_PARITY.FT_PARITY_NONE, ftdi.Parity);
            Assert.True(ftdi.DTR);

            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "none");
            Assert.False(new Comm().InterfaceOpen());
        }

        [Fact]
        public void BusAndLines()
        {
            Comm comm = new Comm();
            comm.InterfaceOpen();
            FTDI ftdi = FTDI.LastOpened;
            Assert.True(comm.Set2Wire());
            // Both wire modes use bit mode 0x20; their masks, 0x11 and 0x10, differ only in bit 0.
            Assert.Equal((0x11, 0x20), (ftdi.BitMask, ftdi.BitMode));
            Assert.True(comm.Set3Wire());
            Assert.Equal((0x10, 0x20), (ftdi.BitMask, ftdi.BitMode));

            Assert.True(comm.ClrDTR());
            Assert.False(ftdi.DTR);
            Assert.True(comm.SetDTR());
            Assert.True(ftdi.DTR);
            // The bypass calls drive RTS, while DTR has its own pair of calls.
            Assert.True(comm.SetBypass());
            Assert.True(ftdi.RTS);
            Assert.True(comm.ResetBypass());
            Assert.False(ftdi.RTS);
        }

        [Fact]
        public void CommModeNeedsAnAnswer()
        {
            Comm comm = new Comm();
            comm.InterfaceOpen();
            Assert.True(comm.SetCommMode());
            // A Comm that was never opened gets no answer, so SetCommMode returns false.
            Assert.False(new Comm().SetCommMode());
        }

        [Fact]
        public void WriteThenReadBackInBlocks()
        {
            Comm comm = new Comm();
            comm.InterfaceOpen();
            // Before anything is written at 0x1000, the read returns false.
            Assert.False(comm.ReadDaten(0x1000, 1));

            // Each value is i*7 cut to a byte, so it wraps: i = 40 gives 280, stored as 24.
            byte[] Daten = Enumerable.Range(0, 200).Select(i => (byte)(i * 7)).ToArray();
            Daten.CopyTo(comm.CommBuffer, 0);
            Assert.True(comm.Write(0x1000, 200));
            Array.Clear(comm.CommBuffer);
            Assert.True(comm.ReadDaten(0x1000, 200));
            Assert.Equal(Daten, comm.CommBuffer.Take(200));
            // 0x1080 lies 128 bytes past 0x1000, so this read must return Daten[128] and
            // Daten[129]. That proves the 200-byte write landed at the right offsets beyond the
            // first 128 bytes.
            Assert.True(comm.ReadDaten(0x1080, 2));
            Assert.Equal(Daten.Skip(128).Take(2), comm.CommBuffer.Take(2));
        }

        [Fact]
        public void FileSchreibenPutsEachSectionAtItsAddress()
        {
            Comm comm = new Comm();
            comm.InterfaceOpen();
            // An "@" line sets a hex start address. The hex bytes that follow are stored one after
            // another, even across line breaks, until the next "@" line or "q". Here 01 02 0A 0B
            // go to 0x1A00 through 0x1A03.
            Assert.True(comm.FileSchreiben(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("@1A00\n01 02 0A\n0B\n@2B10\nFF E0\nq\n")))));
            Assert.True(comm.ReadDaten(0x1A00, 4));
            Assert.Equal(new byte[] { 0x01, 0x02, 0x0A, 0x0B }, comm.CommBuffer.Take(4));
            Assert.True(comm.ReadDaten(0x2B10, 2));
            Assert.Equal(new byte[] { 0xFF, 0xE0 }, comm.CommBuffer.Take(2));

            // A section that runs past the end of memory fails the file, though the last one is taken.
            Assert.False(comm.FileSchreiben(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes("@FFFF\n01 02\n@2B10\n0C\nq\n")))));
        }

        [Fact]
        public void NeuerStart()
        {
            Comm comm = new Comm();
            comm.InterfaceOpen();
            comm.SetCommMode();
            // The restart succeeds only on an opened interface in comm mode; a fresh Comm fails.
            Assert.True(comm.NeuerStart(0x1234));
            Assert.False(new Comm().NeuerStart(0x1234));
        }

        [Fact]
        public void CheckSumme()
        {
            Comm comm = new Comm();
            // These four bytes add up to 0x100, which is zero in the low byte. Changing the last
            // byte to 0xB8 makes the sum 0x101 and the check fails; a length of 0 also fails.
            new byte[] { 0x03, 0x34, 0x12, 0xB7 }.CopyTo(comm.RxBuffer, 0);
            Assert.True(comm.CheckSumme(4));
            comm.RxBuffer[3] = 0xB8;
            Assert.False(comm.CheckSumme(4));
            Assert.False(comm.CheckSumme(0));
        }

        [Fact]
        public void ProgramLoadsReadsAndRestarts()
        {
            string file = Path.GetTempFileName();
            // The gap at 0x1A02 and 0x1A03 is never written, and the expected dump shows it as 00
            // 00, followed by 0E at 0x1A04.
            File.WriteAllText(file, "@1A00\n0C 0D\n@1A04\n0E\nq\n");
            StringWriter output = new StringWriter();
            // Console output stays redirected after the test, so both runs below write into the
            // same buffer.
            Console.SetOut(output);
            Assert.Equal(0, Program.Main(new[] { file, "1A00", "5" }));
            Assert.Contains("1A00: 0C 0D 00 00 0E", output.ToString());

            Environment.SetEnvironmentVariable("FTD2XX_DEVICES", "none");
            // The second run stops when the interface will not open and returns 1 before the file
            // is read.
            Assert.Equal(1, Program.Main(new[] { file, "1A00", "5" }));
            Assert.Contains("CI-1 V1.0 interface not found", output.ToString());
            File.Delete(file);
        }
    }
}
