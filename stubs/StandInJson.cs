// Shared by the stand-ins for the main program (stubs/Hub) and the recognition service (stubs/Asr).
using System.Text;

internal static class StandInJson
{
    /// <summary>Text as the inside of a JSON string.</summary>
    public static string Escape(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }
}
