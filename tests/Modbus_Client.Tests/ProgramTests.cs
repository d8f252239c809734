/*
 * Runs socat, the IrSensor program and Modbus_Client as separate processes joined by a
 * pseudo-terminal pair, then checks what the client prints, the row it stores in its SQLite
 * database and the image it saves. Each test gets its own temporary folder as working directory,
 * so the database appears there, while DLLs, frame files and saved images are found through the
 * test's base directory.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Modbus_Client.Tests
{
    /// <summary>Runs socat, the sensor stand-in and Modbus_Client as processes in a temporary folder, as a user starts them.</summary>
    public class ProgramTests : IDisposable
    {
        private static readonly string bin = AppContext.BaseDirectory;
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;
        private readonly List<Process> processes = new List<Process>();

        private Process Start(params string[] command)
        {
            // Output is redirected so that Output can read the printed lines; the argument list
            // form passes each argument without shell quoting.
            var process = Process.Start(new ProcessStartInfo(command[0], command.Skip(1)) { WorkingDirectory = dir, RedirectStandardOutput = true });
            processes.Add(process);
            return process;
        }

        /// <summary>Starts a socat pair of pseudo-terminals and returns the program's end; the sensor's end is dir/sensor.</summary>
        private string SocatPair()
        {
            Start("socat", "pty,raw,echo=0,link=" + dir + "/client", "pty,raw,echo=0,link=" + dir + "/sensor");
            // socat creates its links only after it starts, so the test waits up to five seconds
            // for both.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(dir + "/client") && File.Exists(dir + "/sensor"), 5000));
            return dir + "/client";
        }

        /// <summary>The lines the process prints, up to the first that contains last, or all of them when it ends first.</summary>
        private static string Output(Process process, string last)
        {
            // ReadLine blocks while the process prints nothing, so reading runs on a task that can
            // be abandoned after 30 seconds.
            var reading = Task.Run(() =>
            {
                var lines = new List<string>();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    lines.Add(line);
                    if (line.Contains(last))
                        break;
                }
                return string.Join("\n", lines);
            });
            Assert.True(reading.Wait(TimeSpan.FromSeconds(30)), "no line " + last);
            return reading.Result;
        }

        [Theory]
        [InlineData("/no/such/port", "Connect Failed 1")]
        [InlineData(null, "Connect Failed 2")]   // a socat pair with nothing on the sensor's end
        public void ConnectFailsAndEnds(string port, string expected)
        {
            // With no port given, the client gets a working pseudo-terminal whose far end never
            // answers.
            port ??= SocatPair();
            var program = Start("dotnet", bin + "Modbus_Client.dll", port);
            Assert.Equal(expected, Output(program, expected));
            Assert.True(program.WaitForExit(5000));
        }

        [Theory]
        [InlineData("frame_32x24.txt", "iSN-812-MRTU", 320, 240)]
        [InlineData("frame_8x8.txt", "iSN-811C-MTCP", 240, 240)]
        public void StoresFrameRowAndImage(string frameFile, string model, int width, int height)
        {
            string port = SocatPair();
            // Waiting for the "answering" line ensures the sensor has opened its port before the
            // client sends its first request.
            Output(Start("dotnet", bin + "IrSensor.dll", dir + "/sensor", bin + frameFile), "answering");
            // Images saved before this moment, from earlier runs in the same folder, are not
            // matched by Single below.
            DateTime started = DateTime.Now.AddSeconds(-1);
            var program = Start("dotnet", bin + "Modbus_Client.dll", port);
            Assert.Equal("Connect OK\nData inserted OK", Output(program, "Data inserted OK"));
            // Killing the client right after its first insert leaves exactly one row to check.
            program.Kill();
            program.WaitForExit();

            // Only commas and newlines split here, so the frame files must hold no other
            // separators.
            string[] frame = File.ReadAllText(bin + frameFile).Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            using var conn = new SQLiteConnection("Data Source=" + dir + "/irdata_lannotra.db");
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT ID, model, irdata, imgpath FROM unidata";
            using var row = cmd.ExecuteReader();
            Assert.True(row.Read());
            Assert.Equal("1", Convert.ToString(row["ID"]));
            Assert.Equal(model, row["model"]);
            // Each register holds tenths of a degree, so a value of 253 must be stored as 25.3.
            Assert.Equal(string.Join(",", frame.Select(v => (int.Parse(v) / 10.0).ToString("F1", CultureInfo.InvariantCulture))), row["irdata"]);
            string imgpath = (string)row["imgpath"];
            Assert.False(row.Read());

            // Single fails when no new image or more than one has this path prefix.
            string image = Directory.GetFiles(bin).Single(f => f.StartsWith(imgpath) && File.GetLastWriteTime(f) >= started);
            using (var img = new Bitmap(image))
            {
                Assert.Equal(new Size(width, height), img.Size);
                Color hot = img.GetPixel(width - 1, height / 2), cold = img.GetPixel(0, height / 2);   // the frame is hot on its left; SaveImg mirrors it
                Assert.Equal((255, 0), (hot.R, hot.G));
                Assert.Equal((255, 0), (cold.B, cold.R));
            }
            File.Delete(image);
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                // Killing the whole tree also ends any child processes started through dotnet
                // before the folder is deleted.
                process.Kill(true);
                process.WaitForExit();
            }
            Directory.Delete(dir, true);
        }
    }
}
