/*
 * Command-line entry point: it either hands off to Studio.Run or compiles one source file through
 * Lexer, Parser, CodeGen and then PeWriter or ElfWriter, depending on the target. After a build it
 * writes the executable, optionally dumps the machine code, and, if asked, runs the result and
 * returns its exit code.
 */
using Lorlevio;

class Program
{
    internal static int Main(string[] args)
    {
        // The studio check comes before the help check, so "lorlevio studio" opens the IDE, and
        // anything after it is passed on to Studio.Run.
        if (args.Length != 0 && args[0].Equals("studio", StringComparison.OrdinalIgnoreCase))
            return Studio.Run(args.Skip(1).ToArray());
        if (args.Length == 0 || args[0] is "-h" or "--help")
        {
            Console.WriteLine(
                "lorlevio - the Velberex compiler (writes native machine code, no other tools needed)\n\n" +
                "Usage:\n" +
                "  lorlevio studio [folder]       open Velberex Studio, the IDE\n" +
                "  lorlevio <file.velberex> [options]\n\n" +
                "  -o <name>          name of the program to create\n" +
                "  --run              run the program straight after compiling\n" +
                "  --target <os>      windows or linux (default: the OS you are on)\n" +
                "  --pause            make the program wait for Enter before it closes (good for sharing)\n" +
                "  --dump             also print the machine code as hex");
            return 0;
        }

        string? file = null, outName = null;
        bool run = false, dump = false, pause = false;
        bool windows = OperatingSystem.IsWindows();
        // An argument that matches no option becomes the file name, and a later one replaces it.
        // "-o" or "--target" given as the last argument has no value, so it falls to the default
        // case and is taken as the file name.
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "-o" when i + 1 < args.Length: outName = args[++i]; break;
                case "--run": run = true; break;
                case "--dump": dump = true; break;
                case "--pause": pause = true; break;
                case "--target" when i + 1 < args.Length:
                    string t = args[++i].ToLowerInvariant();
                    if (t is "windows" or "win") windows = true;
                    else if (t == "linux") windows = false;
                    else { Console.Error.WriteLine("Velberex: target must be 'windows' or 'linux'."); return 1; }
                    break;
                default: file = args[i]; break;
            }
        }
        if (file == null || !File.Exists(file))
        {
            Console.Error.WriteLine($"Velberex: I can't find '{file}'. Did the dog eat your homework?");
            return 1;
        }

        byte[] prog;
        Asm a;
        try
        {
            string source = File.ReadAllText(file);
            var toks = new Lexer(source).Lex();
            // Only VelberexError is caught below; the error carries the line used in the message,
            // and any other exception leaves Main uncaught.
            var ast = new Parser(toks).ParseProgram();
            (a, int locals) = new CodeGen().Generate(ast, windows, pause);
            prog = windows ? PeWriter.Build(a, locals) : ElfWriter.Build(a, locals);
        }
        catch (VelberexError e)
        {
            // The value from Mood.Fail picks the matching opening and closing lines; an empty
            // closing line is not printed.
            int m = Mood.Fail();
            Console.Error.WriteLine(Mood.Opening(m));
            Console.Error.WriteLine($"  {Path.GetFileName(file)}, line {e.Line}: {e.Message}");
            string? c = Mood.Closing(m);
            if (c != "") Console.Error.WriteLine("  " + c);
            return 1;
        }

        string relief = Mood.Relief(Mood.Success());
        if (relief != "") Console.WriteLine("Velberex: " + relief);

        // Passing null to ChangeExtension drops the extension. For Linux, "game.velberex" becomes
        // "game".
        string outPath = outName ?? Path.ChangeExtension(file, windows ? ".exe" : null);
        // A name given with -o for a Windows target gets ".exe" added when missing; Linux names
        // are kept as given.
        if (windows && !outPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) outPath += ".exe";
        File.WriteAllBytes(outPath, prog);
        // The check is on the host OS, not the target, and sets mode 0755 so the file can be
        // executed.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(outPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                        | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                        | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);

        Console.WriteLine($"Class dismissed. Built {outPath} ({prog.Length} bytes of pure Velberex-made machine code)");
        if (dump)
        {
            Console.WriteLine($"\nMachine code ({a.Code.Count} bytes):");
            // Prints 16 bytes per row, each row prefixed by its code offset in four hex digits,
            // e.g. 0010 for the second row.
            for (int i = 0; i < a.Code.Count; i += 16)
                Console.WriteLine($"{i:X4}:  " + string.Join(" ", a.Code.Skip(i).Take(16).Select(b => b.ToString("X2"))));
        }

        if (!run) return 0;
        // A program can only be run when the target matches the host OS.
        if (windows != OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Velberex: that program is for another operating system, so I can't run it here.");
            return 1;
        }
        try
        {
            // UseShellExecute = false starts the file directly rather than through the shell, and
            // the child's exit code becomes Main's return value.
            var psi = new System.Diagnostics.ProcessStartInfo(Path.GetFullPath(outPath)) { UseShellExecute = false };
            var p = System.Diagnostics.Process.Start(psi)!;
            p.WaitForExit();
            return p.ExitCode;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Only the text before the first period of the exception message is shown.
            Console.Error.WriteLine($"Velberex: the program was built, but Windows refused to run it ({ex.Message.Split('.')[0]}).");
            Console.Error.WriteLine( "  This is usually Smart App Control (or a school/work policy) blocking unsigned programs.");
            Console.Error.WriteLine($"  Your program is saved as {outPath}. See the README section 'If Windows blocks your program'.");
            return 1;
        }
    }
}
