/*
 * Rewrites a GS1 scan that starts with one of the listed symbology prefixes into bracketed AI
 * text, and returns any other text unchanged. For example, ]C1, then 0112345678901231, then 10ABC,
 * then GS, then 21X becomes (01)12345678901231(10)ABC(21)X: AI 01 has a fixed total length of 16,
 * and 10 and 21 run to the next GS or to the end of the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace FENDANIA
{
    public static class GS1BarcodeTool
    {
        private const char GS = '\u001d';
        private static readonly string[] Prefixes = { "]C1", "]d2", "]Q3", "]e0" };

        // Total length of AI + data for the predefined-length AIs, by the AI's first two digits.
        private static readonly Dictionary<int, int> FixedLengths = new Dictionary<int, int>
        {
            { 0, 20 }, { 1, 16 }, { 2, 16 }, { 3, 16 }, { 4, 18 },
            { 11, 8 }, { 12, 8 }, { 13, 8 }, { 14, 8 }, { 15, 8 }, { 16, 8 }, { 17, 8 }, { 18, 8 }, { 19, 8 },
            { 20, 4 }, { 31, 10 }, { 32, 10 }, { 33, 10 }, { 34, 10 }, { 35, 10 }, { 36, 10 }, { 41, 16 }
        };

        public static string ConvertGS1Barcode(string text)
        {
            if (text == null || text.Length < 3 || Array.IndexOf(Prefixes, text.Substring(0, 3)) < 0)
                return text;
            var sb = new StringBuilder();
            int i = 3;
            while (i < text.Length)
            {
                if (text[i] == GS)
                {
                    i++;
                    continue;
                }
                int p;
                // Anything other than digits gives p = -1, which selects a two-character AI with
                // data running up to the next GS.
                if (!int.TryParse(text.Substring(i, Math.Min(2, text.Length - i)), NumberStyles.None, CultureInfo.InvariantCulture, out p))
                    p = -1;
                // For example, p = 31 gives a four-character AI and, from the table, a total
                // length of ten characters.
                int aiLength = (p >= 23 && p <= 29) || (p >= 40 && p <= 49) ? 3
                    : (p >= 31 && p <= 36) || p == 39 || (p >= 70 && p <= 89) ? 4 : 2;
                int aiEnd = Math.Min(i + aiLength, text.Length);
                int length;
                // Fixed lengths count from the start of the AI and are cut off at the end of the
                // text. A GS that follows fixed-length data is skipped at the top of the loop.
                int end = FixedLengths.TryGetValue(p, out length) ? Math.Min(i + length, text.Length) : text.IndexOf(GS, aiEnd);
                if (end < 0)
                    end = text.Length;
                sb.Append('(').Append(text, i, aiEnd - i).Append(')').Append(text, aiEnd, end - aiEnd);
                i = end;
            }
            return sb.ToString();
        }
    }
}
