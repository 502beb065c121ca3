/*
 * Runs one configuration session with the ECI3 through a single Comm object. It opens the
 * interface, picks the bus wiring, writes the hex file, prints the requested bytes and restarts
 * the device, in that order. A missing interface or a rejected file ends the run at once with exit
 * code 1. Failures of the read or the restart are only collected in Status, so every later step
 * still runs before the exit code is chosen.
 */
using System;
using System.Linq;

namespace Configurator
{
    class Program
    {
        // Configurator <file> <address> <count> [3]: loads the hex file into the ECI3, reads
        // <count> bytes back from <address> (hex) and restarts the ECI3 at that address.
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Configurator <file> <address> <count> [3]");
                return 1;
            }
            // The address is parsed as hex and the count as decimal: "1A00" gives 6656 and "5"
            // gives 5. Text that does not parse throws a FormatException instead of returning 1.
            int Adresse = Convert.ToInt32(args[1], 16);
            int ByteZahl = Convert.ToInt32(args[2]);
            bool Status;

            Comm comm = new Comm();
            if (comm.InterfaceOpen() == false)
            {
                Console.WriteLine("CI-1 V1.0 interface not found");
                return 1;
            }
            // Only a fourth argument of exactly "3" selects three-wire; any other value, or none,
            // selects two-wire.
            if (args.Length > 3 && args[3] == "3")
                Status = comm.Set3Wire();
            else
                Status = comm.Set2Wire();

            using (System.IO.StreamReader sr = new System.IO.StreamReader(args[0]))
            {
                // The file is loaded before the read, so the dump shows memory as the ECI3 holds
                // it after loading.
                if (comm.FileSchreiben(sr))
                {
                    Console.WriteLine("ECI3 took the file");
                }
                else
                {
                    Console.WriteLine("ECI3 did not take the file");
                    return 1;
                }
            }

            if (comm.ReadDaten(Adresse, ByteZahl))
            {
                // Prints the four-digit address and then the first ByteZahl bytes of CommBuffer as
                // two-digit hex, for example "1A00: 0C 0D 00 00 0E".
                Console.WriteLine(Adresse.ToString("X4") + ": " + string.Join(" ", comm.CommBuffer.Take(ByteZahl).Select(b => b.ToString("X2"))));
            }
            else
            {
                Console.WriteLine("ECI3 read failed");
                Status = false;
            }

            if (comm.NeuerStart(Adresse))
            {
                Console.WriteLine("ECI3 restarted");
            }
            else
            {
                Console.WriteLine("ECI3 did not restart");
                Status = false;
            }
            if (Status)
                return 0;
            else
                return 1;
        }
    }
}
