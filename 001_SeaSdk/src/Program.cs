/*
 * Console demo that opens spectrometer 0, prints its wavelength table as one comma-separated line,
 * sets 5000 µs integration and 100 averages, then reads and prints one spectrum and closes the
 * device. Every call goes through one static SeaSDKHelper instance with the same index.
 */
using System;

namespace SeaSdk
{
    class Program
    {
        static SeaSDKHelper helper = new SeaSDKHelper();

        static double[] wavelength = new double[4096];
        static double[] finalData = new double[4096];

        static void Main(string[] args)
        {
            int Index = 0;

            // connect device, the default index number is 0
            helper.openSpectrometers(Index);

            //read waveleng data 
            wavelength = helper.getWavelengths(Index);

            Console.WriteLine("wavelength:" + "\n");
            for (int i = 0; i < wavelength.Length; i++)
            {
                Console.Write(wavelength[i].ToString() + ",");
            }
            Console.WriteLine("\n");

            // set intergration
            helper.setIntegrationTime(Index, 5000);

            // set average
            helper.setAverage(Index, 100);

            // Read only after both settings are applied, so the spectrum reflects them; its length
            // comes from the native call, not from the wavelength count.
            double[] spectrum = helper.getSpectrum(Index);

            Console.WriteLine("spectrum:" + "\n");
            for (int i = 0; i < spectrum.Length; i++)
            {
                Console.Write(spectrum[i].ToString() + ",");
            }
            Console.WriteLine("\n");

            // disconnect device
            helper.closeSpectrometers(Index);

            Console.ReadKey();
        }
    }
}
