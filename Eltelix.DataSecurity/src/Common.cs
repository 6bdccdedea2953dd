/*
 * Converts between strings and byte arrays. Each string is read either as one byte per character
 * or as pairs of hex digits. The providers use the per-character mode to turn text into hash input
 * and random bytes into text, and the hex mode to read keys and print digests.
 */
using System;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.VisualBasic;


namespace Eltelix.DataSecurity {
    [StandardModule()]
    internal sealed class Common {

        internal static byte[] Convert(string s, bool deHexify) {
            if(deHexify & (s.Length % 2 != 0)) {
                throw new Exception("Hex encoding not valid");
            }
            byte[] b = new byte[]{};
            if(s.Length > 0) {
                if(deHexify)	{
                    int i = 0;
                    // Gives s.Length / 2 elements; for example, 4 characters give Round(1) + 1 =
                    // 2.
                    b = new byte[(int)Math.Round(Conversion.Val(s.Length / (double)2 - 1)) + 1];
                    for(int x = 0; x <= b.Length - 1; x++) {
                        // The ++i here and the i++ below move two places per byte, so Mid reads
                        // the pairs starting at 1-based positions 1, 3, 5 and so on; "0AFF" gives
                        // 10, then 255.
                        b[x] = checked((byte)(int)Math.Round(Conversion.Val("&H" + Strings.Mid(s, ++i, 2))));
                        i++;
                    }
                }
                else {
					b = new byte[s.Length - 1 + 1];
                    for(int x = 0; x <= s.Length - 1; x++) {
                        // The checked cast throws OverflowException if Strings.Asc returns more
                        // than 255.
                        b[x] = checked((byte)Strings.Asc(Strings.Mid(s, x + 1, 1)));
                    }
                }
            }
            return b;
        }

        internal static string Convert(byte[] b, bool hexify) {
            string r = "";
            if(b.Length > 0) {
                for(int x = 0; x <= b.Length - 1; x++) {
                    if(hexify) {
                        // Padding keeps two hex digits per byte, so 10 becomes "0A" and an n-byte
                        // array gives 2n characters.
                        r += Conversion.Hex(b[x]).PadLeft(2, '0');
                    }
                    else {
                        r += Strings.Chr(b[x]);
                    }
                }
            }
            return r;
        }
    }
}
