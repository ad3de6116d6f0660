// Stands in for the bench digital multimeter that the eight programs drive: a plain SCPI server on
// 127.0.0.1 that answers the commands they send and no others, keeping its state (settings,
// reading memory, error queue and files, in memory) across connections. Its inputs are what is
// connected to the meter, given as NAME=value arguments: PORT= (5025 when not given); the signal
// of each function, VOLT, VOLT:AC, CURR, CURR:AC, RES, FRES, FREQ and TEMP, each a comma list of
// values that its successive readings go through in turn (0 when not given); USB=1, a USB drive
// is plugged in; EXT=ms, a trigger edge reaches the external trigger input every ms milliseconds.
// A DC-volt reading takes the integration time set by VOLT:DC:NPLC, on a 60 Hz line, twice over
// with autozero on; the time that CONF picks from a resolution is not modelled.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BigGustave;

namespace DmmStandIn
{
    public class Meter
    {
        private const string NoError = "+0,\"No error\"";
        private const string UndefinedHeader = "-113,\"Undefined header\"";
        private const string FileNotFound = "-256,\"File name not found\"";
        private const long DriveSize = 100000000;

        private readonly TcpListener listener;
        private readonly Dictionary<string, double[]> signals = new Dictionary<string, double[]>();
        private readonly Dictionary<string, int> nextReading = new Dictionary<string, int>();
        private readonly HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "INT:", "USB:" };
        private readonly List<double> memory = new List<double>();
        private readonly int extMs;

        public bool Usb;
        public readonly Queue<string> Errors = new Queue<string>();
        // The last arguments of each setting that has no other effect here, such as VOLT:AC:BAND.
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        // The settings that *RST restores.
        private string function, configuration, triggerSource, view;
        private int sampleCount, triggerCount, busTriggers;
        private string downloadName;
        private double nplc;
        private bool autoZero;

        public Meter(params string[] args)
        {
            int port = 5025;
            foreach (string arg in args)
            {
                string name = arg.Substring(0, arg.IndexOf('=')).ToUpperInvariant(), value = arg.Substring(name.Length + 1);
                if (name == "PORT") port = int.Parse(value);
                else if (name == "USB") Usb = value == "1";
                else if (name == "EXT") extMs = int.Parse(value);
                else signals[name] = value.Split(',').Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
            }
            Reset();
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public static void Main(string[] args)
        {
            var meter = new Meter(args);
            Console.WriteLine("DMM stand-in listening on 127.0.0.1:" + meter.Port);
            meter.Serve();
        }

        public void Serve()
        {
            while (true)
                using (TcpClient client = listener.AcceptTcpClient())
                    try { Talk(client.GetStream()); }
                    catch (IOException) { }
        }

        private void Talk(NetworkStream network)
        {
            var stream = new BufferedStream(network);
            var line = new StringBuilder();
            for (int b = stream.ReadByte(); b >= 0; b = stream.ReadByte())
            {
                if (b == '#' && line.ToString().Trim().Equals("MMEM:DOWN:DATA", StringComparison.OrdinalIgnoreCase))
                {
                    byte[] data = new byte[int.Parse(ReadChars(stream, ReadChars(stream, 1)[0] - '0'))];
                    stream.ReadExactly(data);
                    if (downloadName != null) Files[downloadName] = data;
                    line.Clear();
                }
                else if (b != '\n') line.Append((char)b);
                else
                {
                    string answer = Execute(line.ToString());
                    line.Clear();
                    if (answer == null) continue;
                    network.Write(Encoding.Latin1.GetBytes(answer + "\n"));
                }
            }
        }

        private static string ReadChars(Stream stream, int count)
        {
            byte[] chars = new byte[count];
            stream.ReadExactly(chars);
            return Encoding.Latin1.GetString(chars);
        }

        // Carries out one command line; returns its answer, or null when there is none.
        private string Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0) return null;
            int space = line.IndexOf(' ');
            // Headers match only in the exact short forms listed below, in any case and with an
            // optional SENS: prefix. The meter also accepts long forms such as
            // VOLTage:DC:NPLCycles and a leading colon, which here fall through to -113.
            string header = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
            string[] args = space < 0 ? new string[0] : line.Substring(space + 1).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            if (header.StartsWith("SENS:")) header = header.Substring(5);

            switch (header)
            {
                case "*RST": Reset(); return null;
                case "*IDN?": return "Stand-in,DMM stand-in,0,1.0";
                case "SYST:ERR?": return Errors.Count > 0 ? Errors.Dequeue() : NoError;
                case "CONF?": return "\"" + function + " " + configuration + "\"";
                case "SAMP:COUN": sampleCount = int.Parse(args[0]); return null;
                case "TRIG:COUN": triggerCount = int.Parse(args[0]); return null;
                case "TRIG:SOUR": triggerSource = args[0].ToUpperInvariant(); return null;
                case "DISP:VIEW": view = args[0].ToUpperInvariant(); return null;
                // On the meter, INIT returns at once and readings arrive while later commands are
                // handled. Here the whole measurement, including any sleeps, finishes before the
                // next command line is read, so FETCH? never sees a partly filled memory.
                case "INIT": Initiate(); return null;
                case "*TRG":
                    if (busTriggers > 0) { busTriggers--; Take(sampleCount); }
                    return null;
                case "FETCH?": return FormatReadings(memory);
                case "READ?": return Initiate() ? FormatReadings(memory) : null;
                case "DATA:REM?":
                    int count = int.Parse(args[0]);
                    if (memory.Count < count) return null;
                    string oldest = FormatReadings(memory.Take(count));
                    memory.RemoveRange(0, count);
                    return oldest;
                // The picture is always a PNG: the format asked for with HCOP:SDUM:DATA:FORM is
                // only recorded in Settings, while the meter sends a BMP when told to.
                case "HCOP:SDUM:DATA?": return Block(Screen());
                case "MMEM:STOR:DATA": Store(args[1], ".csv", string.Join("\n", memory.Select(FormatReading))); return null;
                case "MMEM:STOR:STAT":
                    Store(args[0], ".sta", "CONF:" + function + " " + configuration + "\nSAMP:COUN " + sampleCount + "\nTRIG:COUN " + triggerCount + "\nTRIG:SOUR " + triggerSource);
                    return null;
                case "MMEM:STOR:PREF": Store(args[0], ".prf", "DISP:VIEW " + view); return null;
                case "MMEM:LOAD:STAT": case "MMEM:LOAD:PREF":
                    if (Find(args[0], Files.ContainsKey) is string state)
                        foreach (string setting in Encoding.Latin1.GetString(Files[state]).Split('\n'))
                            Execute(setting);
                    return null;
                case "MMEM:UPL?": return Find(args[0], Files.ContainsKey) is string upload ? Block(Files[upload]) : null;
                case "MMEM:DEL":
                    if (Find(args[0], Files.ContainsKey) is string file) Files.Remove(file);
                    return null;
                case "MMEM:MDIR":
                    if (Find(args[0], InFolder) is string newFolder) folders.Add(newFolder);
                    return null;
                case "MMEM:RDIR":
                    if (Find(args[0], folders.Contains) is string folder) folders.Remove(folder);
                    return null;
                case "MMEM:CDIR": Find(args[0], folders.Contains); return null;
                case "MMEM:CAT?": return Find(args[0], folders.Contains) is string listed ? Catalog(listed) : null;
                case "MMEM:DOWN:FNAM": downloadName = Find(args[0], InFolder); return null;
                case "VOLT:DC:NPLC": case "VOLT:NPLC": nplc = double.Parse(args[0], CultureInfo.InvariantCulture); return null;
                case "VOLT:DC:ZERO:AUTO": autoZero = args[0].ToUpperInvariant() == "ON"; return null;
                case "VOLT:DC:RES": case "VOLT:DC:NULL:STAT": case "VOLT:IMP:AUTO": case "VOLT:AC:BAND": case "CURR:AC:BAND":
                case "FREQ:VOLT:RANG": case "TRIG:SLOP": case "TRIG:DEL": case "TRIG:DEL:AUTO": case "OUTP:TRIG:SLOP": case "HCOP:SDUM:DATA:FORM":
                    Settings[header] = string.Join(",", args);
                    return null;
            }
            // CONF:VOLT:DC measures the signal VOLT, CONF:VOLT:AC the signal VOLT:AC, and so on.
            string measured = header.StartsWith("CONF:") ? header.Substring(5).Replace(":DC", "") : "";
            if (new[] { "VOLT", "VOLT:AC", "CURR", "CURR:AC", "RES", "FRES", "FREQ", "TEMP" }.Contains(measured))
                Configure(measured, args);
            else
                Errors.Enqueue(UndefinedHeader);
            return null;
        }

        private void Reset()
        {
            Configure("VOLT", new string[0]);
            triggerSource = "IMM";
            view = "NUM";
            sampleCount = triggerCount = 1;
            busTriggers = 0;
            memory.Clear();
        }

        private void Configure(string measured, string[] args)
        {
            function = measured;
            nplc = 0;
            autoZero = true;
            configuration = string.Join(",", (args.Length > 0 ? args : new[] { "DEF", "DEF" }).Select(arg =>
                double.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? FormatReading(number) : arg.ToUpperInvariant()));
        }

        // Starts a measurement into the emptied reading memory; false when it waits for external
        // trigger edges and none come.
        private bool Initiate()
        {
            memory.Clear();
            busTriggers = 0;
            switch (triggerSource)
            {
                case "BUS":
                    busTriggers = triggerCount;
                    return true;
                case "EXT":
                    if (extMs == 0) return false;
                    for (int edge = 0; edge < triggerCount; edge++)
                    {
                        Thread.Sleep(extMs);
                        Take(sampleCount);
                    }
                    return true;
                default:
                    Take(triggerCount * sampleCount);
                    return true;
            }
        }

        private void Take(int count)
        {
            double[] values = signals.GetValueOrDefault(function, new[] { 0.0 });
            Thread.Sleep(TimeSpan.FromSeconds(count * nplc / 60 * (autoZero ? 2 : 1)));
            for (int i = 0; i < count; i++)
            {
                int next = nextReading.GetValueOrDefault(function);
                nextReading[function] = next + 1;
                memory.Add(values[next % values.Length]);
            }
        }

        private static string FormatReading(double reading) => reading.ToString("+0.00000000E+00;-0.00000000E+00", CultureInfo.InvariantCulture);

        private static string FormatReadings(IEnumerable<double> readings) => string.Join(",", readings.Select(FormatReading));

        private static string Block(byte[] data)
        {
            string length = data.Length.ToString(CultureInfo.InvariantCulture);
            return "#" + length.Length + length + Encoding.Latin1.GetString(data);
        }

        // The path that a quoted argument names when it is there (on USB: only while a drive is
        // plugged in); otherwise null, with -256 queued.
        private string Find(string arg, Func<string, bool> there)
        {
            string path = arg.Trim('"').TrimEnd('\\');
            if ((Usb || !path.StartsWith("USB:", StringComparison.OrdinalIgnoreCase)) && there(path)) return path;
            Errors.Enqueue(FileNotFound);
            return null;
        }

        private static string FolderOf(string path) => path.Substring(0, Math.Max(path.LastIndexOf('\\'), 0));

        private bool InFolder(string path) => folders.Contains(FolderOf(path));

        private void Store(string arg, string extension, string text)
        {
            if (Find(arg, InFolder) is string path) Files[path + extension] = Encoding.Latin1.GetBytes(text);
        }

        private string Catalog(string folder)
        {
            long used = Files.Where(file => file.Key.StartsWith(folder.Substring(0, 4), StringComparison.OrdinalIgnoreCase)).Sum(file => (long)file.Value.Length);
            IEnumerable<string> listing = Files.Where(file => FolderOf(file.Key).Equals(folder, StringComparison.OrdinalIgnoreCase))
                .Select(file => "\"" + file.Key.Substring(folder.Length + 1) + "," + Path.GetExtension(file.Key).TrimStart('.').ToUpperInvariant() + "," + file.Value.Length + "\"");
            return string.Join(",", new[] { used.ToString(), (DriveSize - used).ToString() }.Concat(listing));
        }

        // The display: a plain picture, with one bar per bin of the reading memory's histogram in
        // the histogram view.
        private byte[] Screen()
        {
            const int width = 480, height = 272, bins = 20;
            PngBuilder screen = PngBuilder.Create(width, height, false);
            if (view.StartsWith("HIST") && memory.Count > 0)
            {
                double lowest = memory.Min(), span = memory.Max() - lowest;
                int[] counts = new int[bins];
                foreach (double reading in memory)
                    counts[span == 0 ? 0 : Math.Min(bins - 1, (int)((reading - lowest) / span * bins))]++;
                int tallest = counts.Max();
                for (int bin = 0; bin < bins; bin++)
                    for (int x = bin * width / bins + 2; x < (bin + 1) * width / bins - 2; x++)
                        for (int y = height - height * counts[bin] / tallest; y < height; y++)
                            screen.SetPixel(255, 200, 0, x, y);
            }
            return screen.Save();
        }
    }
}
