// Stand-in for the iSN-811/812 infrared thermal sensor, which is not here: a Modbus RTU slave (ID 1) on a serial port
// that answers functions 03 and 16 and serves the thermal frame that a text file holds.
// Usage: IrSensor <port> <frame file>; the frame file holds register values (tenths of a degree C) separated by commas or white space.
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using Modbus.Device;

namespace IrSensor
{
    class Program
    {
        static void Main(string[] args)
        {
            ushort[] frame = File.ReadAllText(args[1]).Split(new[] { ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(ushort.Parse).ToArray();
            ushort[] registers = new ushort[0x10000];
            registers[0x67] = 1;                                      // slave ID
            int model = frame.Length == 768 ? 812 : 811;               // iSN-812 (32x24) or iSN-811 (8x8)
            registers[120] = (ushort)model;                           // model code 0x32C or 0x32B
            frame.CopyTo(registers, 0xB0);

            var port = new SerialPort(args[0], 115200, Parity.None, 8, StopBits.One);
            port.Open();
            Console.WriteLine("iSN-{0} stand-in answering on {1} with {2} values", model, args[0], frame.Length);
            byte[] request = new byte[264];
            while (true)
            {
                Rtu.Read(port, request, 0, 7);
                int length = request[1] == 16 ? 9 + request[6] : 8;
                Rtu.Read(port, request, 7, length - 7);
                if (Rtu.Crc(request, length) != 0)
                {
                    port.DiscardInBuffer();
                    continue;
                }
                if (request[0] != registers[0x67])
                    continue;
                int address = request[2] << 8 | request[3];
                int count = request[4] << 8 | request[5];
                byte[] reply;
                if (request[1] == 3)
                {
                    reply = new byte[3 + 2 * count];
                    reply[2] = (byte)(2 * count);
                    for (int i = 0; i < count; i++)
                    {
                        reply[3 + 2 * i] = (byte)(registers[address + i] >> 8);
                        reply[4 + 2 * i] = (byte)registers[address + i];
                    }
                }
                else if (request[1] == 16)
                {
                    for (int i = 0; i < count; i++)
                        registers[address + i] = (ushort)(request[7 + 2 * i] << 8 | request[8 + 2 * i]);
                    reply = new byte[6];
                    Array.Copy(request, 2, reply, 2, 4);
                }
                else
                    continue;
                reply[0] = request[0];
                reply[1] = request[1];
                Rtu.Send(port, reply);
            }
        }
    }
}
