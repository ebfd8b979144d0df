/*
 * Runs a full-screen text editor for one .velberex file. Run checks the folder, lets Choose pick
 * or create the file, loads it into the shared line list, and then loops: Draw repaints from the
 * shared cursor and scroll state, one key is read, and the key goes to Save, quit, Build or Edit.
 * Every key read, including those in the file prompt and the save question, goes through the
 * replaceable ReadKey. When output is redirected there is no window, so the screen code uses a
 * fixed size and writes plain lines.
 */
using System.Text;

namespace Lorlevio;

/// <summary>
/// Velberex Studio, the IDE: pick or start a .velberex file in a folder, edit it full screen,
/// save it, and build and run it with F5 the same way `lorlevio file --run` does.
/// </summary>
public static class Studio
{
    /// <summary>Every key comes in through here, so a test can type into the real Studio.</summary>
    public static Func<ConsoleKeyInfo> ReadKey = () => Console.ReadKey(true);

    /// <summary>
    /// Full path of the open file. Choose sets it, and Save, Build and the status line read it.
    /// </summary>
    static string path = "";
    /// <summary>
    /// Never empty: Run adds a blank line for an empty file, and no edit removes the last remaining
    /// line, so lines[row] is always valid.
    /// </summary>
    static List<string> lines = new();
    /// <summary>
    /// Cursor line and column, and the first line shown on screen. Edit keeps col within
    /// lines[row].Length, and Draw moves top so that row stays on screen.
    /// </summary>
    static int row, col, top;
    /// <summary>
    /// Set by any change to the text and cleared only by Save. It drives the status star and the
    /// question asked on quit.
    /// </summary>
    static bool dirty;

    public static int Run(string[] args)
    {
        // With no argument the editor opens the current directory.
        string folder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
        if (!Directory.Exists(folder))
        {
            Console.Error.WriteLine($"Velberex: there is no folder called '{folder}'. You can't hold class in a room that doesn't exist.");
            return 1;
        }
        // Choose can create a new file, so the ReadAllLines call after it always finds one.
        path = Choose(folder);
        lines = File.ReadAllLines(path).ToList();
        if (lines.Count == 0) lines.Add("");
        // These fields are static, so a second Run in the same process would otherwise start with
        // the cursor and the dirty flag left by the first.
        row = col = top = 0;
        dirty = false;

        while (true)
        {
            Draw();
            var k = ReadKey();
            bool ctrl = k.Modifiers.HasFlag(ConsoleModifiers.Control);
            if (ctrl && k.Key == ConsoleKey.S) Save();
            else if (ctrl && k.Key == ConsoleKey.Q)
            {
                if (dirty)
                {
                    Clear();
                    Console.Write($"You haven't saved {Path.GetFileName(path)}. Save it before you go? (y/n) ");
                    // Any key other than Y quits without saving.
                    if (ReadKey().Key == ConsoleKey.Y) Save();
                }
                Clear();
                return 0;
            }
            else if (k.Key == ConsoleKey.F5) Build();
            else Edit(k);
        }
    }

    /// <summary>Lists the folder's files by number; a number opens one, anything else names a new one.</summary>
    static string Choose(string folder)
    {
        // The files are sorted so the numbers printed below match the index used when a number is
        // typed.
        var files = Directory.GetFiles(folder, "*.velberex").Order().ToArray();
        Console.WriteLine("Velberex Studio. Sit down and open your exercise book.");
        for (int i = 0; i < files.Length; i++)
            Console.WriteLine($"  {i + 1}. {Path.GetFileName(files[i])}");
        while (true)
        {
            Console.Write(files.Length == 0 ? "No work in this folder yet. Name your new file: "
                                            : "Type a number to open a file, or a new name to start one: ");
            string s = ReadLine();
            // Only a number from 1 to the file count opens a file. With three files, typing 7
            // falls through and creates "7.velberex".
            if (int.TryParse(s, out int n) && n >= 1 && n <= files.Length) return files[n - 1];
            // A blank answer (ReadLine trims it) asks again instead of creating a file named
            // ".velberex".
            if (s == "") continue;
            // The extension test ignores case, so "Notes.VELBEREX" keeps its own ending and does
            // not get a second one.
            if (!s.EndsWith(".velberex", StringComparison.OrdinalIgnoreCase)) s += ".velberex";
            string p = Path.Combine(folder, s);
            // A new file starts as the smallest program, Register and Dismissed. An existing file
            // of that name is opened, not overwritten.
            if (!File.Exists(p)) File.WriteAllText(p, "Register\nDismissed\n");
            return p;
        }
    }

    /// <summary>
    /// Builds a line from single keys through ReadKey, echoing each typed character. Backspace
    /// prints "\b \b" to rub out the echo. Backspace on an empty buffer and other control keys fall
    /// through and are ignored, because their KeyChar is a control character.
    /// </summary>
    static string ReadLine()
    {
        var sb = new StringBuilder();
        while (true)
        {
            var k = ReadKey();
            if (k.Key == ConsoleKey.Enter) { Console.WriteLine(); return sb.ToString().Trim(); }
            if (k.Key == ConsoleKey.Backspace && sb.Length > 0) { sb.Length--; Console.Write("\b \b"); }
            else if (!char.IsControl(k.KeyChar)) { sb.Append(k.KeyChar); Console.Write(k.KeyChar); }
        }
    }

    static void Edit(ConsoleKeyInfo k)
    {
        // A copy of the current line, taken before any change. Each case builds the new line from
        // this copy.
        string line = lines[row];
        switch (k.Key)
        {
            case ConsoleKey.Enter:
                // Splits at the cursor: "abcd" with col 2 becomes "ab", with "cd" inserted below,
                // and the cursor moves to column 0 of the new line.
                lines[row] = line[..col];
                lines.Insert(++row, line[col..]);
                col = 0; dirty = true;
                break;
            case ConsoleKey.Backspace:
                if (col > 0) { lines[row] = line.Remove(--col, 1); dirty = true; }
                else if (row > 0)
                {
                    // Backspace at column 0 joins this line onto the one above. With "ab" above
                    // "cd", the result is "abcd" and the cursor sits at col 2, where the join
                    // happened.
                    col = lines[row - 1].Length;
                    lines[row - 1] += line;
                    // Removes the current line before moving up, so row ends on the joined line.
                    lines.RemoveAt(row--);
                    dirty = true;
                }
                break;
            case ConsoleKey.Delete:
                // Delete at the end of a line pulls the next line up into it. On the last line it
                // does nothing.
                if (col < line.Length) { lines[row] = line.Remove(col, 1); dirty = true; }
                else if (row < lines.Count - 1) { lines[row] += lines[row + 1]; lines.RemoveAt(row + 1); dirty = true; }
                break;
            case ConsoleKey.LeftArrow:
                if (col > 0) col--;
                else if (row > 0) col = lines[--row].Length;
                break;
            case ConsoleKey.RightArrow:
                if (col < line.Length) col++;
                else if (row < lines.Count - 1) { row++; col = 0; }
                break;
            case ConsoleKey.UpArrow: row = Math.Max(row - 1, 0); break;
            case ConsoleKey.DownArrow: row = Math.Min(row + 1, lines.Count - 1); break;
            // Page keys move by h - 1 lines, the number of text rows Draw shows. For example, 23
            // lines for a height of 24.
            case ConsoleKey.PageUp: row = Math.Max(row - Size().h + 1, 0); break;
            case ConsoleKey.PageDown: row = Math.Min(row + Size().h - 1, lines.Count - 1); break;
            case ConsoleKey.Home: col = 0; break;
            case ConsoleKey.End: col = line.Length; break;
            default:
                // Tab, Escape and other keys with a control character change nothing and return
                // before the column clamp.
                if (char.IsControl(k.KeyChar)) return;
                lines[row] = line.Insert(col++, k.KeyChar.ToString());
                dirty = true;
                break;
        }
        // Moving up or down keeps the column, as far as the new line is long.
        col = Math.Min(col, lines[row].Length);
    }

    static void Save()
    {
        // Always writes "\n" line endings with a final newline, so a file read with "\r\n" endings
        // is saved with plain "\n".
        File.WriteAllText(path, string.Join("\n", lines) + "\n");
        dirty = false;
    }

    /// <summary>F5: saved, then built and run by the compiler's own Main, in the plain terminal.</summary>
    static void Build()
    {
        // Saves first so the compiler reads the text as it is on screen.
        Save();
        Clear();
        // Builds and runs the file in this process with the same arguments as the command line.
        // The exit code it returns is ignored here.
        Program.Main(new[] { path, "--run" });
        Console.WriteLine();
        Console.WriteLine("Press Enter to go back to your work...");
        while (ReadKey().Key != ConsoleKey.Enter) { }
    }

    // A redirected output has no window: it gets a fixed size and no cursor moves.
    static bool Screen => !Console.IsOutputRedirected;
    /// <summary>
    /// The lower limits keep the text width (w - 6) at 14 or more and at least one text row.
    /// </summary>
    static (int w, int h) Size() => Screen ? (Math.Max(Console.WindowWidth, 20), Math.Max(Console.WindowHeight, 2)) : (80, 24);

    static void Clear()
    {
        if (Screen) Console.Clear();
        else Console.WriteLine();
    }

    static void Draw()
    {
        var (w, h) = Size();
        // The last screen row holds the status line, and six columns hold the "%4d  " line number
        // gutter.
        int rows = h - 1, text = w - 6;
        // The view follows the cursor: down and up, and sideways on a long line.
        if (row < top) top = row;
        // If the cursor goes below the view, the view scrolls so the cursor is on its last row.
        // With 23 rows and row 30, top becomes 8.
        if (row >= top + rows) top = row - rows + 1;
        // Every line is shifted by the same amount so the cursor column fits. With 74 text columns
        // and col 100, left is 27 and the cursor lands on text column 73.
        int left = Math.Max(0, col - text + 1);
        var sb = new StringBuilder();
        for (int i = top; i < top + rows; i++)
        {
            string s = i < lines.Count ? $"{i + 1,4}  " + Cut(lines[i], left, text) : "";
            // Each row is padded to w - 1 so that it covers whatever the last frame drew there.
            sb.Append(s.PadRight(w - 1)).Append('\n');
        }
        string status = $" {Path.GetFileName(path)}{(dirty ? " *" : "")} | {Mood.Short(Mood.Level)} | F5 Run  Ctrl+S Save  Ctrl+Q Quit";
        sb.Append(Cut(status, 0, w - 1).PadRight(w - 1));
        if (Screen) Console.SetCursorPosition(0, 0);
        Console.Write(sb.ToString());
        // The cursor goes after the gutter and sideways scroll, on its row within the view.
        if (Screen) Console.SetCursorPosition(6 + col - left, row - top);
        else Console.WriteLine();
    }

    /// <summary>
    /// Returns "" when from is at or past the end. Otherwise it returns up to n characters starting
    /// at from.
    /// </summary>
    static string Cut(string s, int from, int n) => from >= s.Length ? "" : s.Substring(from, Math.Min(n, s.Length - from));
}
