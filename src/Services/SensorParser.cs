/*
 * Splits a semicolon-separated identification frame into model, serial number and firmware,
 * returning empty strings for frames under four fields, and defines an exception carrying an
 * expected and an actual model.
 */
using System.Diagnostics.CodeAnalysis;

namespace dradavio.Services
{
    public static class SensorParser
    {
        public static (string Model, string Serial, string Firmware) ParseIdentification(string frame)
        {
            var fields = frame.Split(';');
            if (fields.Length < 4) return (String.Empty, String.Empty, String.Empty);

            var model = fields[1];
            // The serial is the text after "SN:" in the first field with that prefix:
            // "X;M1;SN:12;SW:3" gives ("M1", "12", "3"); without such a field First throws.
            var sn = fields.First(p => p.StartsWith("SN:"))[3..];
            var sw = fields.First(p => p.StartsWith("SW:"))[3..];
            return (model, sn, sw);
        }


        public sealed class SensorMismatchException(string expected, string actual) : Exception($"Sensor expected: {expected}, founded: {actual}!")
        {

            /// <summary>
            /// The expected sensor-model
            /// </summary>
            public string Expected { get; } = expected;

            /// <summary>
            /// The founded sensor-model
            /// </summary>
            public string Actual { get; } = actual;
        }
    }
}
