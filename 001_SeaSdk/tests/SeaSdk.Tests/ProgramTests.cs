/*
 * Checks the SeaSdk program's printed output: it parses the comma-separated lists after
 * "wavelength:" and "spectrum:", then takes its own reading through SeaSDKHelper at the same
 * settings and compares the two value by value.
 */
using System;
using System.Globalization;
using System.Linq;
using SeaSdk;
using Xunit;

namespace SeaSdk.Tests
{
    public class ProgramTests
    {
        static double[] ValuesAfter(string output, string heading)
        {
            int from = output.IndexOf(heading) + heading.Length;
            // A list runs to the first comma followed by a newline, so "wavelength: 1.5, 2.5,\n"
            // yields [1.5, 2.5]; invariant culture keeps the point as the decimal separator.
            return output.Substring(from, output.IndexOf(",\n", from) - from)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
        }

        [Fact]
        public void PrintsWavelengthsThenTheSpectrumAtFiveMillisecondsAndHundredAverages()
        {
            string output = ProgramRun.Run("SeaSdk");

            double[] wavelength = ValuesAfter(output, "wavelength:");
            double[] spectrum = ValuesAfter(output, "spectrum:");
            Assert.Equal(2048, wavelength.Length);
            Assert.True(wavelength[0] > 0);
            // Zip pairs each value with the one before it, so the wavelengths must rise strictly.
            Assert.All(wavelength.Skip(1).Zip(wavelength), pair => Assert.True(pair.First > pair.Second));

            // The same reading taken here through the helper: the program must print the spectrum
            // at its settings, not at the device's defaults or from a single scan.
            var helper = new SeaSDKHelper();
            Assert.Equal(1, helper.openSpectrometers(0));
            // 5000 is the five milliseconds named by the test.
            helper.setIntegrationTime(0, 5000);
            helper.setAverage(0, 100);
            double[] expected = helper.getSpectrum(0);
            helper.closeSpectrometers(0);

            Assert.Equal(expected.Length, spectrum.Length);
            // Each printed value may differ from this reading by up to 10.
            Assert.All(expected.Zip(spectrum), pair => Assert.InRange(pair.Second, pair.First - 10, pair.First + 10));
        }
    }
}
