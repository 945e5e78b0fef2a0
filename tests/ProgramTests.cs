/*
 * Starts the built program as a child process and sets one environment variable that configures
 * the device for it. The tests then read the program's standard output and check the channel volts
 * it prints or its message when no device is found. The assembly attribute makes every test in
 * this assembly run one at a time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

// The stand-in keeps one device state per process, so no two tests may use it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sys.Tests
{
    /// <summary>The sampling routine, started as the built program.</summary>
    public class ProgramTests
    {
        static Process Start(string strName, string strValue)
        {
            // The program is started from the test output folder, with its input and output
            // redirected so the test can press a key and read lines.
            ProcessStartInfo info = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Sys.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            // This variable is set only in the child process's environment.
            info.Environment[strName] = strValue;
            Process program = Process.Start(info);
            // A program that hangs is ended, so that its test fails instead of waiting forever.
            Task.Delay(20000).ContinueWith(_ => { try { program.Kill(); } catch (Exception) { } });
            return program;
        }

        [Fact]
        public void PrintsEachChannelsPinVoltsUntilAKeyIsPressed()
        {
            // Entry n is the voltage expected on channel AIn.
            double[] fPinVolts = { 1.5, -2.25, 3, 0.125 };
            using Process program = Start("USB3102_STUB_AI_VOLTS", "1.5,-2.25,3,0.125");
            string strLine;
            // Lines are skipped until the first one that starts with "AI0="; null means the output
            // ended first.
            while ((strLine = program.StandardOutput.ReadLine()) != null && !strLine.StartsWith("AI0=")) { }
            program.StandardInput.Write("q");
            program.StandardInput.Flush();

            Assert.NotNull(strLine);
            // Group 1 is the channel number and group 2 is its printed voltage.
            MatchCollection matches = Regex.Matches(strLine, @"AI(\d+)=(\S+) V");
            Assert.Equal(fPinVolts.Length, matches.Count);
            foreach (Match match in matches)
            {
                double fVolt = double.Parse(match.Groups[2].Value, CultureInfo.CurrentCulture);
                Assert.InRange(fVolt - fPinVolts[int.Parse(match.Groups[1].Value)], -20.0 / 65536, 20.0 / 65536);
            }
            Assert.True(program.WaitForExit(10000));
            Assert.Equal(0, program.ExitCode);
        }

        [Fact]
        public void SaysSoAndEndsWhenNoDeviceIsPlugged()
        {
            using Process program = Start("USB3102_STUB_DEVICES", "0");
            // ReadToEnd returns only once the program closes its output.
            Assert.Contains("no device was found", program.StandardOutput.ReadToEnd());
            Assert.True(program.WaitForExit(10000));
        }
    }
}
