using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using DmmStandIn;

namespace Programs.Tests
{
    // A meter stand-in served inside the test process, and a program run against it under a
    // pseudo-terminal in a fresh folder, with a key pressed at each of its prompts.
    public sealed class Bench
    {
        public readonly Meter Meter;
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public string Socket;

        public Bench(params string[] inputs)
        {
            Meter = new Meter(inputs.Append("PORT=0").ToArray());
            Socket = "127.0.0.1:" + Meter.Port;
            new Thread(Meter.Serve) { IsBackground = true }.Start();
        }

        // Sends command lines to the meter over a connection of their own.
        public void Send(string lines)
        {
            using var client = new TcpClient("127.0.0.1", Meter.Port);
            client.GetStream().Write(Encoding.ASCII.GetBytes(lines));
        }

        // Runs the program to its end and returns what it printed; keyFor, given the output up to
        // a prompt, says which key to press there ("x" when not given).
        public string Run(string program, Func<string, string> keyFor = null)
        {
            string dll = Path.Combine(AppContext.BaseDirectory, program + ".dll");
            var start = new ProcessStartInfo("script", $"-qfec \"dotnet {dll}\" /dev/null")
            {
                WorkingDirectory = Folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.Environment["VISA_SOCKET"] = Socket;
            using Process script = Process.Start(start);
            using var watchdog = new Timer(_ => script.Kill(true), null, 60000, Timeout.Infinite);
            var output = new StringBuilder();
            int lineStart = 0;
            for (int c = script.StandardOutput.Read(); c >= 0; c = script.StandardOutput.Read())
            {
                if (c == '\r') continue;
                output.Append((char)c);
                if (c != '\n') continue;
                bool prompt = output.ToString(lineStart, output.Length - lineStart).Contains("Press any key");
                lineStart = output.Length;
                if (!prompt) continue;
                script.StandardInput.Write(keyFor?.Invoke(output.ToString()) ?? "x");
                script.StandardInput.Flush();
            }
            return output.ToString();
        }
    }
}
