/*
 * Runs each program end to end against a meter served inside the test process, then checks what
 * the program printed, the files it left in its working folder and the meter's state afterwards.
 * Each test builds its own Bench, so the meter's files, error queue and reading counters start
 * fresh every time. The meter's inputs name the signals a program will read, and Readings rebuilds
 * the expected printout by cycling that signal list in the same order, from the first value.
 * Prompts are answered with "x" unless a test supplies its own keys.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace Programs.Tests
{
    public class ProgramTests
    {
        private static readonly double[] Signal = { 0.5, -1.25, 2 };
        private const string UsbPrompt = "Press Escape (Esc) key to skip USB copy of file\n";

        // The readings that the signal gives in turn, one a line as the programs print them.
        private static string Readings(int count, double[] signal = null)
        {
            signal ??= Signal;
            // For example, Readings(4) gives "0.5\n-1.25\n2\n0.5\n", the shortest double text that
            // the programs are expected to print.
            return string.Join("\n", Enumerable.Range(0, count).Select(i => signal[i % signal.Length])) + "\n";
        }

        [Fact]
        public void FastDCV_prints_the_identification_then_the_burst_of_100_readings()
        {
            string output = new Bench("VOLT=0.5,-1.25,2").Run("FastDCV");
            Assert.Contains("DMM stand-in,0,1.0\n" + Readings(100) + "Press any key to continue...", output);
        }

        [Fact]
        public void ExtTrig_prints_one_reading_per_trigger_edge()
        {
            // With an edge every 20 ms, each trigger yields one reading, so the five readings come
            // out in signal order.
            string output = new Bench("VOLT=0.5,-1.25,2", "EXT=20").Run("ExtTrig");
            Assert.Contains("DMM stand-in,0,1.0\n" + Readings(5) + "Press any key to continue...", output);
        }

        [Fact]
        public void ExtTrig_times_out_without_trigger_edges_and_still_ends()
        {
            // Without EXT the meter never answers READ? while waiting on the external trigger, so
            // the program's read runs out its VISA timeout and reports it.
            string output = new Bench("VOLT=0.5").Run("ExtTrig");
            Assert.Matches("Error occured: .*timeout.*\nPress any key to continue...", output);
        }

        [Theory]
        [InlineData("MaxAccuracy")]
        [InlineData("MaxRes")]
        public void Maximum_accuracy_programs_print_one_reading(string program)
        {
            string output = new Bench("VOLT=0.5,-1.25,2").Run(program);
            // A fresh meter starts every function's counter at zero, so a single reading is always
            // the first signal value.
            Assert.Contains("DMM stand-in,0,1.0\n0.5\nPress any key to continue...", output);
        }

        [Fact]
        public void Digitize_prints_all_10000_readings()
        {
            string output = new Bench("VOLT=0.5,-1.25,2").Run("Digitize");
            Assert.Contains("DMM stand-in,0,1.0\n" + Readings(10000) + "Press any key to continue...", output);
        }

        [Fact]
        public void FileManage_stores_recalls_copies_and_deletes_files()
        {
            double[] ohms = { 10.5, 11, 12.25 };
            var bench = new Bench("RES=10.5,11,12.25", "USB=1");
            string output = bench.Run("FileManage");

            Assert.Contains(Readings(10, ohms), output);
            // On the Unix host that script runs on, this Windows path is not rooted, so
            // Path.Combine makes it one file name, backslashes included, inside the bench folder.
            string pcCopy = File.ReadAllText(Path.Combine(bench.Folder, @"C:\Temp\OhmsReadings.txt"));
            Assert.Equal(Enumerable.Range(0, 10).Select(i => ohms[i % ohms.Length]),
                pcCopy.Split('\n', ',').Select(reading => double.Parse(reading, CultureInfo.InvariantCulture)));
            Assert.Contains("Readings from File:\n" + pcCopy, output);
            Assert.Contains("Current Configuration is: \"RES ", output);
            Assert.Contains("Reset Configuration is: \"VOLT ", output);
            Assert.Contains("Reloaded Configuration is: \"RES ", output);
            Assert.Matches(@"INT:\\Rdgs\\ contains: .*""MyOhmsRdgs\.csv,", output);
            Assert.Matches(@"USB:\\Rdgs\\ contains: .*""MyOhmsRdgs\.csv,", output);
            // An empty store shows that the program deleted everything it created on both drives.
            Assert.Empty(bench.Meter.Files);
        }

        [Fact]
        public void Histogram_prints_500_readings_and_saves_the_screen_as_png()
        {
            var bench = new Bench("VOLT=0.5,-1.25,2");
            string output = bench.Run("Histogram");

            Assert.Contains("DMM stand-in,0,1.0\n" + Readings(500) + "DMM Display saved at: ", output);
            byte[] png = File.ReadAllBytes(Path.Combine(bench.Folder, @"C:\Temp\ScreenCapture.png"));
            // These four bytes open the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
        }

        [Fact]
        public void FunctionsExample_prints_one_reading_of_every_function()
        {
            var bench = new Bench("VOLT=1.5", "VOLT:AC=2.5", "CURR=0.125", "CURR:AC=0.25", "RES=100.5", "FRES=50.25", "FREQ=60", "TEMP=23.5");
            string output = bench.Run("FunctionsExample");

            // Each reading is parsed back to a double, so any number format that holds the exact
            // value passes.
            foreach (var (line, value) in new[] { ("DCV", 1.5), ("ACV", 2.5), ("DCI", 0.125), ("ACI", 0.25), ("2 Wire Resistance", 100.5),
                ("4 Wire Resistance", 50.25), ("Freq", 60), ("Temperature", 23.5) })
                Assert.Equal(value, double.Parse(Regex.Match(output, line + " Reading = (.*)\n").Groups[1].Value, CultureInfo.InvariantCulture));
            // The AC current reading is taken with the AC current filter set for signals above 200 Hz.
            Assert.Equal("200", bench.Meter.Settings["CURR:AC:BAND"]);
        }

        [Theory]
        [InlineData("FastDCV")]
        [InlineData("ExtTrig")]
        [InlineData("MaxAccuracy")]
        [InlineData("Digitize")]
        [InlineData("FileManage")]
        [InlineData("Histogram")]
        [InlineData("FunctionsExample")]
        [InlineData("MaxRes")]
        public void Errors_queued_in_the_meter_end_the_run_all_listed_and_drained(string program)
        {
            // EXT=10 lets ExtTrig get its trigger edges and reach its error check instead of
            // timing out.
            var bench = new Bench("EXT=10");
            // Serve takes connections one at a time in the order they arrive, so these two lines
            // run before the program connects. Neither header is known to the meter (CONF:VOLTS
            // measures nothing it has), so each queues one -113.
            bench.Send("VOLT:DC:NPLX 10\nCONF:VOLTS\n");
            string output = bench.Run(program);

            Assert.Contains("Error occured: Exception: Encountered system error(s)", output);
            Assert.Equal(2, Regex.Matches(output, "-113,\"Undefined header\"").Count);
            Assert.Empty(bench.Meter.Errors);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void FileManage_without_a_drive_skips_the_usb_copy_on_escape_or_makes_it_once_plugged_in(bool plugIn)
        {
            var bench = new Bench("RES=10");
            string output = bench.Run("FileManage", text =>
            {
                // Only a prompt line that ends with the USB prompt gets a special key; every other
                // prompt gets "x".
                if (!text.EndsWith(UsbPrompt)) return "x";
                // The drive is plugged in before the key is returned, so the program finds it when
                // it tries the copy again.
                bench.Meter.Usb = plugIn;
                return plugIn ? "x" : "\u001b";
            });

            Assert.Contains(UsbPrompt, output);
            Assert.Equal(plugIn, Regex.IsMatch(output, @"USB:\\Rdgs\\ contains: .*""MyOhmsRdgs\.csv,"));
            Assert.Contains("Press any key to delete all files", output);
            Assert.Empty(bench.Meter.Files);
        }

        [Fact]
        public void A_meter_that_cannot_be_reached_ends_in_an_error_and_the_closing_prompt()
        {
            // This reserves a free port and then stops listening on it, so connecting there is
            // refused and Open fails.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var bench = new Bench { Socket = closed.LocalEndpoint.ToString() };
            closed.Stop();

            Assert.Matches("Error occured: .*\nPress any key to continue...", bench.Run("FastDCV"));
        }
    }
}
