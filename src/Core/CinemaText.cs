namespace REPOCinema.Core;

using System.Text;

public static class CinemaText
{
    // A night-rainbow, hex-formatted for TMP rich text (no alpha byte).
    public static readonly string[] VipPalette = {
        "FFD700", "FFB000", "FF7A00", "FF3D6E", "D44DFF", "7A5CFF", "29C5FF",
    };

    // Colorises each non-space character with TMP <color> tags, one
    // bright hue per letter. Brackets are stripped first - TMP treats
    // them as tag delimiters, a malformed tag hides the whole label.
    public static string Colorize(string text, string[] palette, int offset = 0)
    {
        // Null text returns an empty string; an empty or missing palette returns the text
        // uncoloured.
        if (string.IsNullOrEmpty(text) || palette == null || palette.Length == 0)
            return text ?? "";
        // Each letter grows to about 24 characters of markup, so this presizes the buffer.
        var sb = new StringBuilder(text.Length * 24);
        var n = 0;
        foreach (var ch in text)
        {
            if (ch == ' ') { sb.Append(' '); continue; }
            if (ch is '<' or '>') continue;
            // The double modulo keeps the index in range for a negative offset, e.g. offset -1
            // with 7 colours picks index 6.
            var hex = palette[((n + offset) % palette.Length + palette.Length) % palette.Length];
            sb.Append("<color=#").Append(hex).Append('>').Append(ch).Append("</color>");
            // Only coloured letters advance the hue, so spaces do not skip colours.
            n++;
        }
        return sb.ToString();
    }

    // Generic welcome; WelcomeLineFor is the name-aware variant.
    public static string WelcomeLine(string roomName)
        => $"Welcome to {(string.IsNullOrWhiteSpace(roomName) ? "the" : roomName.Trim())} Room";

    // Welcomes one or two players by name, clipping each name so the line
    // stays within maxLength. No names, more than two, or a room name too
    // long to leave space fall back to the generic line.
    public static string WelcomeLineFor(System.Collections.Generic.IList<string> names, string roomName, int maxLength = 50)
    {
        var fallback = WelcomeLine(roomName);
        var clean = new System.Collections.Generic.List<string>();
        foreach (var n in names ?? System.Array.Empty<string>())
        {
            var t = (n ?? "").Replace("<", "").Replace(">", "").Trim();
            if (t.Length > 0) clean.Add(t);
        }
        if (clean.Count == 0 || clean.Count > 2) return fallback;

        // Split the room-part overhead evenly between the two names.
        var suffix = fallback.Substring("Welcome ".Length);
        // The 3 is the length of " & " between two names.
        var overhead = "Welcome ".Length + 1 + suffix.Length + (clean.Count == 2 ? 3 : 0); // +1 = space before suffix
        var budget = maxLength - overhead;
        // Integer division: a budget of 21 gives each of two names 10 characters.
        var cap = clean.Count == 2 ? budget / 2 : budget;
        if (cap < 3) return fallback; // very long room name; no room for names
        for (int i = 0; i < clean.Count; i++)
            if (clean[i].Length > cap) clean[i] = clean[i].Substring(0, cap).TrimEnd();
        return "Welcome " + string.Join(" & ", clean) + " " + suffix;
    }
}
