using System;
using System.Globalization;

namespace AIOAIONet.Example
{
    /// <summary>
    /// Prints each board's name and serial number, outputs the volts given on the command line on
    /// DAC channels 0, 1, ... of board 0, and prints board 0's 8-channel ADC scan.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            ulong highest = AIOAIO.BRD_GetHighestBoardIndex();
            Console.WriteLine("Highest board index: {0}", highest);
            for (ulong iBoard = 0; iBoard <= highest; iBoard++)
            {
                string name;
                UInt64 serialNumber;
                AIOAIO.BRD_GetName(iBoard, out name);
                AIOAIO.BRD_GetSerialNumber(iBoard, out serialNumber);
                Console.WriteLine("Board {0}: {1}, serial number {2}", iBoard, name, serialNumber);
            }

            for (int i = 0; i < args.Length; i++)
            {
                UInt32 rc = AIOAIO.DAC_OutputV(0, (UInt32)i, double.Parse(args[i], CultureInfo.InvariantCulture));
                if (rc != AIOAIO.ERROR_SUCCESS)
                {
                    Console.WriteLine("DAC channel {0}: error {1}", i, rc);
                }
            }
            double[] scan = new double[8];
            AIOAIO.ADC_GetImmediateScanV(0, scan);
            for (int ch = 0; ch < scan.Length; ch++)
            {
                Console.WriteLine("ADC channel {0}: {1:F3} V", ch, scan[ch]);
            }
        }
    }
}
