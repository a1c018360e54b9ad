/*
 * Runs NetSpectrometerDemo as a child process and checks its output: with a reachable address, its
 * frame lines must add up to a total above 10000; with a bad or missing address, it must print its
 * failure message and measure nothing.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NetSpectrometerDemo.Tests
{
    public class ProgramTests
    {
        static readonly Regex FrameLine = new Regex(@"Frame count: (\d+) The first pixel of the first frame: \S+");

        [Fact]
        public void RunsTheHighSpeedMeasurementPastTenThousandFrames()
        {
            string output = ProgramRun.Run("NetSpectrometerDemo", "127.0.0.1");

            var frameCounts = FrameLine.Matches(output).Select(m => int.Parse(m.Groups[1].Value)).ToArray();
            Assert.NotEmpty(frameCounts);
            Assert.All(frameCounts, count => Assert.True(count > 0));
            Match total = Regex.Match(output, @"Total count: (\d+)");
            Assert.True(total.Success, output);
            Assert.True(int.Parse(total.Groups[1].Value) > 10000);
            // The total must equal the sum of the per-line counts, so every counted frame shows up
            // on a printed line.
            Assert.Equal(frameCounts.Sum(), int.Parse(total.Groups[1].Value));
            Assert.Matches(@"elapsed time：\d+ms\.", output);
        }

        [Theory]
        [InlineData("abc", "添加网络设备失败！")]
        [InlineData(null, "打开网络设备失败！")]
        public void StopsWithItsMessageWhenTheDeviceCannotBeAddedOrOpened(string address, string message)
        {
            // A null address runs the program with no argument at all, and the test expects the
            // open step to fail.
            string output = address == null ? ProgramRun.Run("NetSpectrometerDemo") : ProgramRun.Run("NetSpectrometerDemo", address);

            Assert.Contains(message, output);
            Assert.DoesNotMatch(FrameLine, output);
            Assert.DoesNotContain("Total count", output);
        }
    }
}
