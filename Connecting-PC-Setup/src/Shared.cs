/*
 * Quotes a string as one Windows command-line argument, escaping embedded quotes and the
 * backslashes before them.
 */
using System.Text;

internal static class Shared {
    public static string Quote(string value) {
        StringBuilder result = new StringBuilder("\"");
        int slashes = 0;
        foreach (char c in value) {
            if (c == '\\') { slashes += 1; continue; }
            // Two backslashes followed by a quote become five backslashes and the quote.
            if (c == '"') { result.Append('\\', slashes * 2 + 1); result.Append('"'); }
            else { result.Append('\\', slashes); result.Append(c); }
            slashes = 0;
        }
        result.Append('\\', slashes * 2); result.Append('"'); return result.ToString();
    }
}
