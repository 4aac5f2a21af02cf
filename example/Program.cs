// The example host, a stand-in for the game and its mod loader: it starts a match, loads the
// plug-in as the loader does, then reads commands from standard input, one a line.
using DiceKingdoms.Game;
using MelsaNex.IslandTools;
using MelsaNex.UiKit.Custom;
using UnityEngine;
using Kit = MelsaNex.UiKit.UiKit;

// Printed by help; the raw string literal strips the indentation of its closing quotes from every
// line.
const string Help = """
    on | off                     the plug-in's switch
    show                         the top bar, the settings blocks and the open windows
    click TEXT [N]               clicks the Nth visible button with this text (default 1)
    toggle TEXT                  flips the toggle with this label
    map KIND X Y [BUTTON]        a pointer event on the map: KIND down|drag|up|move|enter|exit,
                                 X Y pixels from its top-left corner, BUTTON 0 left 1 right 2 middle
    scroll N                     N scroll steps over the map (positive zooms in)
    key KEYS                     a key press, such as R, T, Ctrl+Z, Ctrl+Y
    clip [TEXT]                  prints the clipboard, or puts TEXT on it
    lang CODE                    the game's language (en, ...)
    match start|end|reset        starts, ends or restarts the match
    shot FILE                    writes the map's picture as a PPM file
    help | quit
    """;

Match.Start("You", "Ada", "Bo");
// A mod's own building type, which the editor's built-in table does not know.
BuildingType.Add(new BuildingType(24, "Tavern"));
// The match and the extra Tavern type are set up before Load runs.
var plugin = new Plugin();
plugin.Load();
// Binds the Mod/Enabled entry with a default of false, and the on and off commands write its
// Value.
var enabled = plugin.Config.Bind("Mod", "Enabled", false, "");
Console.WriteLine("Plug-in loaded. Type help for the commands.");

string? line;
// The loop ends when input runs out (ReadLine returns null) or on quit.
while ((line = Console.ReadLine()) != null)
{
    // Runs of spaces collapse because empty entries are dropped, and rest rejoins the words after
    // the command with single spaces, so "click  Save   As" gives "Save As".
    string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (w.Length == 0) continue;
    string rest = string.Join(' ', w.Skip(1));
    try
    {
        switch (w[0])
        {
            case "on" or "off":
                enabled.Value = w[0] == "on";
                Console.WriteLine("plug-in " + w[0]);
                break;
            case "show":
                Console.WriteLine(Kit.Describe());
                break;
            case "click":
                int n = 1;
                // A trailing number counts as N only when at least two words follow click, so
                // "click Build 2" clicks the second Build button, while "click 3" looks for a
                // button whose text is 3.
                if (w.Length > 2 && int.TryParse(w[^1], out int k)) { n = k; rest = string.Join(' ', w[1..^1]); }
                Console.WriteLine(Kit.Click(rest, n) ? $"clicked [{rest}]" : $"no button [{rest}] #{n}");
                break;
            case "toggle":
                Console.WriteLine(Kit.Flip(rest) ? $"flipped {rest}" : $"no toggle {rest}");
                break;
            case "map":
                var kind = Enum.Parse<UiPointerKind>(w[1], ignoreCase: true);
                // The button defaults to 0, the left one. A missing word or a number that does not
                // parse throws, and the catch below reports it.
                bool sent = Kit.Pointer(kind, float.Parse(w[2]), float.Parse(w[3]), w.Length > 4 ? int.Parse(w[4]) : 0);
                Console.WriteLine(sent ? $"map {kind} at {w[2]},{w[3]}" : "no map is open");
                break;
            case "scroll":
                Console.WriteLine(Kit.Scroll(float.Parse(w[1])) ? $"scrolled {w[1]}" : "no map is open");
                break;
            case "key":
                Console.WriteLine($"{rest}: {MelsaNex.ModCore.ModCore.Hotkeys.Press(rest)} action(s)");
                break;
            case "clip":
                // With text the clipboard is set first, and either way its current content is
                // printed.
                if (w.Length > 1) GUIUtility.systemCopyBuffer = rest;
                Console.WriteLine("clipboard: " + GUIUtility.systemCopyBuffer);
                break;
            case "lang":
                Localization.Language = w[1];
                Console.WriteLine("language " + w[1]);
                break;
            case "match":
                if (w[1] == "start") Match.Start("You", "Ada", "Bo");
                else if (w[1] == "end") Match.End();
                else if (w[1] == "reset") Match.Reset();
                else throw new ArgumentException("match start|end|reset");
                // The player count is printed after each of start, end and reset.
                Console.WriteLine($"match {w[1]}: {Match.Players.Count} player(s)");
                break;
            case "shot":
                // Throws when there is no Image or its Texture is null, which the catch reports as
                // a failed shot.
                var tex = Kit.Image?.Texture ?? throw new InvalidOperationException("no map picture");
                WritePpm(rest, tex);
                Console.WriteLine($"wrote {rest} ({tex.width} x {tex.height})");
                break;
            case "help":
                Console.WriteLine(Help);
                break;
            case "quit":
                return;
            default:
                Console.WriteLine("unknown command (help lists them): " + w[0]);
                break;
        }
    }
    catch (Exception e)
    {
        // A failing command only prints its message, and the loop goes on to the next line.
        Console.WriteLine($"{w[0]} failed: {e.Message}");
    }
}

// Binary PPM (P6), top row first: the texture's rows run from the bottom up.
static void WritePpm(string file, Texture2D tex)
{
    var px = tex.GetPixels32();
    using var f = File.Create(file);
    f.Write(System.Text.Encoding.ASCII.GetBytes($"P6\n{tex.width} {tex.height}\n255\n"));
    // Rows are read from the last one down because row 0 of the pixel array is the bottom. For a 2
    // x 2 texture this writes px[2] and px[3], then px[0] and px[1].
    for (int y = tex.height - 1; y >= 0; y--)
        for (int x = 0; x < tex.width; x++)
        {
            var c = px[y * tex.width + x];
            // Each pixel is written as three bytes and its alpha is dropped.
            f.Write([c.r, c.g, c.b]);
        }
}
