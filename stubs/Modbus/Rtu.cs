// Modbus RTU framing shared by the NModbus4 stand-in and the iSN sensor stand-in (stubs/IrSensor links this file):
// CRC-16 (polynomial 0xA001, sent low byte first) and whole frames written to and read from a serial port.
using System.IO.Ports;

namespace Modbus.Device
{
    internal static class Rtu
    {
        /// <summary>CRC-16 of the first length bytes; 0 over a whole frame that ends in its own CRC.</summary>
        public static ushort Crc(byte[] frame, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }

        /// <summary>Writes the frame with its CRC appended.</summary>
        public static void Send(SerialPort port, byte[] frame)
        {
            ushort crc = Crc(frame, frame.Length);
            byte[] wire = new byte[frame.Length + 2];
            frame.CopyTo(wire, 0);
            wire[frame.Length] = (byte)crc;
            wire[frame.Length + 1] = (byte)(crc >> 8);
            port.Write(wire, 0, wire.Length);
        }

        /// <summary>Reads exactly count bytes; the port's ReadTimeout applies to each wait.</summary>
        public static void Read(SerialPort port, byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                int n = port.Read(buffer, offset, count);
                offset += n;
                count -= n;
            }
        }
    }
}
