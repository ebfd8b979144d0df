/*
 * Drives the Studio editor with a scripted key queue through its replaceable ReadKey hook,
 * captures console output, then checks the saved source, the build message and the built program's
 * output; a second test checks the command line rejects a missing folder.
 */
using System.Diagnostics;
using static Lorlevio.Tests.Classroom;

namespace Lorlevio.Tests;

public class StudioTests
{
    static ConsoleKeyInfo Key(ConsoleKey k, bool ctrl = false) => new('\0', k, false, false, ctrl);

    /// <summary>
    /// Letters, digits and space get their upper-case ConsoleKey code; any other character gets key
    /// code 0 but keeps its character.
    /// </summary>
    static IEnumerable<ConsoleKeyInfo> Type(string s) => s.Select(c =>
        new ConsoleKeyInfo(c, char.IsAsciiLetterOrDigit(c) || c == ' ' ? (ConsoleKey)char.ToUpperInvariant(c) : 0, false, false, false));

    [Fact]
    public void J9_makes_a_file_runs_it_with_F5_saves_and_quits_without_the_rest()
    {
        string dir = NewDir();
        // Backspace removes the extra 's', and the expected file lacks " or not", typed after
        // Ctrl+S and before Ctrl+Q answered with "n".
        var keys = new Queue<ConsoleKeyInfo>(
            Type("lesson").Append(Key(ConsoleKey.Enter))
            .Append(Key(ConsoleKey.End)).Append(Key(ConsoleKey.Enter))
            .Concat(Type("Velberex.VelberexOutput(\"Top of the classs")).Append(Key(ConsoleKey.Backspace)).Concat(Type("\")"))
            .Append(Key(ConsoleKey.F5)).Append(Key(ConsoleKey.Enter))
            .Append(Key(ConsoleKey.Enter)).Concat(Type("// well done")).Append(Key(ConsoleKey.S, ctrl: true))
            .Concat(Type(" or not")).Append(Key(ConsoleKey.Q, ctrl: true)).Concat(Type("n")));
        // Assert.Empty below confirms every scripted key was consumed.
        Studio.ReadKey = keys.Dequeue;
        Mood.Persist = false;
        var console = Console.Out;
        var screen = new StringWriter();
        Console.SetOut(screen);
        // The finally restores the real console even if Run throws.
        try { Assert.Equal(0, Studio.Run(new[] { dir })); }
        finally { Console.SetOut(console); }

        Assert.Empty(keys);
        Assert.Equal("Register\nVelberex.VelberexOutput(\"Top of the class\")\n// well done\nDismissed\n",
                     File.ReadAllText(Path.Combine(dir, "lesson.velberex")));
        Assert.Contains("Class dismissed. Built " + Path.Combine(dir, "lesson"), screen.ToString());
        // The built executable runs with empty input.
        Assert.Equal("Top of the class\n", Exec(new ProcessStartInfo(Path.Combine(dir, "lesson")), "").Out);
    }

    [Fact]
    public void J9_a_missing_folder_is_refused()
    {
        var (code, _, err) = Cli(NewDir(), "studio", "no-such-room");
        Assert.Equal(1, code);
        Assert.Contains("no folder called 'no-such-room'", err);
    }
}
