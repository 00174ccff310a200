/*
 * Validates and completes messages whose character codes, terminator included, must sum to zero
 * modulo 256.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace dradavio.Services
{
    public static class CrcHelper
    {



        /// <summary>Verify the payload + CRC reported by the sensor (i.e. string with 'CC\r' terminator)</summary>
        public static bool Verify(string payload, string terminator)
        {
            var sum = payload.Sum(ch => (int)ch) + terminator.Sum(ch => (int)ch);
            return (sum & 0xFF) == 0;
        }

        /// <summary>Calculates the last 2 bytes (CRC) of the message (sensor protocol case)</summary>
        public static byte ComputeMissingCrc(string lineWithoutCrcChar, string terminator)
        {
            var sum = lineWithoutCrcChar.Sum(ch => (int)ch) + terminator.Sum(ch => (int)ch);
            // Returns the byte that brings the sum to a multiple of 256: "A" plus "\r" gives 78,
            // and -78 & 0xFF is 178.
            return (byte)(-sum & 0xFF);
        }

    }
}
