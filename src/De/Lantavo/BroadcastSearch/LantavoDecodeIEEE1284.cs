/*
 * Reads the manufacturer and model fields from an IEEE 1284 device ID string, where each field is
 * a KEY:value pair ended by a semicolon, and turns the model into a display name.
 */
using System;
using System.Globalization;

namespace De.Lantavo.BroadcastSearch
{
    internal class LantavoDecodeIEEE1284
    {
        public string Mfg { get; private set; }
        public string Model { get; private set; }

        /// <summary>
        /// Returns the text between the first ordinal, case-sensitive match of prefix and the next
        /// ';', or null when the prefix is missing or the field is not terminated.
        /// </summary>
        private static string ExtractPart(string ieee1284, string prefix)
        {
            string result = null;
            int startIndex = ieee1284.IndexOf(prefix, StringComparison.Ordinal);
            if (startIndex != -1)
            {
                startIndex += prefix.Length;
                int endIndex = ieee1284.IndexOf(';', startIndex);
                if (endIndex != -1) result = ieee1284.Substring(startIndex, endIndex - startIndex);
            }
            return result;
        }

        /// <summary>
        /// Each short key is tried before its long form. For MFG:KIP;MDL:ab12; the result is Mfg
        /// KIP and Model KIP AB12; whitespace input leaves both properties unchanged.
        /// </summary>
        public void ExtractAll(string ieee1284)
        {
            if (string.IsNullOrWhiteSpace(ieee1284)) return;

            // find Mfg
            Mfg = ExtractPart(ieee1284, "MFG:");
            if (Mfg == null) Mfg = ExtractPart(ieee1284, "MANUFACTURER:");

            // find model
            Model = ExtractPart(ieee1284, "MDL:");
            if (Model == null)
                Model = ExtractPart(ieee1284, "MODEL:");
            if (Model != null)
            {
                Model = Model.ToUpperInvariant();
                Model = "KIP " + Model;
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                                 "Mfg={0}, Model={1}",
                                 Mfg, Model);
        }
    }
}
