// Stand-in for NModbus4's Modbus.Device.ModbusSerialMaster: NModbus4 (and every other Modbus package) is not served here.
// Written from what Modbus_Client calls: a Modbus RTU master over the SerialPort that the caller opened,
// functions 03 (read holding registers) and 16 (write multiple registers).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;

namespace Modbus.Device
{
    public class ModbusTransport
    {
        /// <summary>Further tries after a failed request.</summary>
        public int Retries { get; set; }

        /// <summary>How long to wait for the reply, in milliseconds.</summary>
        public int ReadTimeout { get; set; }
    }

    public class ModbusSerialMaster : IDisposable
    {
        private readonly SerialPort port;

        private ModbusSerialMaster(SerialPort serialPort)
        {
            port = serialPort;
        }

        public ModbusTransport Transport { get; } = new ModbusTransport();

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort)
        {
            return new ModbusSerialMaster(serialPort);
        }

        /// <summary>
        /// This stub never checks numberOfPoints, unlike NModbus4, which throws ArgumentException
        /// outside 1 to 125.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] reply = Request(new byte[] { slaveAddress, 3, (byte)(startAddress >> 8), (byte)startAddress, (byte)(numberOfPoints >> 8), (byte)numberOfPoints }, 3 + 2 * numberOfPoints);
            ushort[] registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort)(reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return registers;
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data)
        {
            var request = new List<byte> { slaveAddress, 16, (byte)(startAddress >> 8), (byte)startAddress, (byte)(data.Length >> 8), (byte)data.Length, (byte)(2 * data.Length) };
            foreach (ushort value in data)
            {
                request.Add((byte)(value >> 8));
                request.Add((byte)value);
            }
            Request(request.ToArray(), 6);
        }

        public void Dispose()
        {
            port.Close();
        }

        /// <summary>Sends the request and returns the reply (without CRC) of replyLength bytes; throws on an exception reply, a bad reply or none.</summary>
        private byte[] Request(byte[] request, int replyLength)
        {
            // Retries defaults to 0 here, so a request gets one try only; NModbus4 defaults to
            // three retries.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    port.ReadTimeout = Transport.ReadTimeout;
                    port.DiscardInBuffer();
                    Rtu.Send(port, request);
                    byte[] reply = new byte[replyLength + 2];
                    Rtu.Read(port, reply, 0, 3);
                    bool exception = reply[1] == (request[1] | 0x80);
                    int length = exception ? 5 : reply.Length;
                    Rtu.Read(port, reply, 3, length - 3);
                    if (Rtu.Crc(reply, length) != 0 || reply[0] != request[0] || (reply[1] & 0x7F) != request[1])
                        throw new IOException("Invalid Modbus RTU reply");
                    // An exception reply throws IOException here, where NModbus4 throws
                    // SlaveException.
                    if (exception)
                        throw new IOException("Slave " + reply[0] + " answered exception code " + reply[2]);
                    return reply;
                }
                catch (Exception) when (attempt < Transport.Retries)
                {
                }
            }
        }
    }
}
