using System.Diagnostics;

// Tests that fork while another writes a program would make its exec fail with "Text file busy".
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lorlevio.Tests;

/// <summary>Runs the compiler as a user does, or as Main joins its parts, and runs what it writes.</summary>
static class Classroom
{
    public static string NewDir()
    {
        string d = Path.Combine(Path.GetTempPath(), "lorlevio-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>`lorlevio args` in dir; TMPDIR is dir too, so the mood file is the test's own.</summary>
    public static (int Code, string Out, string Err) Cli(string dir, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir };
        psi.ArgumentList.Add(typeof(Studio).Assembly.Location);
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["TMPDIR"] = dir;
        return Exec(psi, "");
    }

    public static (int Code, string Out, string Err) Exec(ProcessStartInfo psi, string input)
    {
        psi.RedirectStandardInput = psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        using var p = Process.Start(psi)!;
        var o = p.StandardOutput.ReadToEndAsync();
        var e = p.StandardError.ReadToEndAsync();
        p.StandardInput.Write(input);
        p.StandardInput.Close();
        p.WaitForExit();
        return (p.ExitCode, o.Result, e.Result);
    }

    /// <summary>Lexer, Parser, CodeGen and ElfWriter, the way Main calls them.</summary>
    public static byte[] Build(string source, bool windows = false)
    {
        var ast = new Parser(new Lexer(source).Lex()).ParseProgram();
        var (a, entry) = new CodeGen().Generate(ast, windows);
        return windows ? PeWriter.Build(a, entry) : ElfWriter.Build(a, entry);
    }

    /// <summary>The built program, written where it can be run.</summary>
    public static string Compiled(string source)
    {
        string exe = Path.Combine(NewDir(), "prog");
        File.WriteAllBytes(exe, Build(source));
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return exe;
    }

    public static (int Code, string Out, string Err) Run(string source, string input = "") =>
        Exec(new ProcessStartInfo(Compiled(source)), input);

    /// <summary>The program's printed lines, after checking that it ended well.</summary>
    public static string[] Lines(string source, string input = "")
    {
        var (code, output, err) = Run(source, input);
        Assert.True(code == 0, err);
        return output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
    }

    public static VelberexError Refused(string source) => Assert.Throws<VelberexError>(() => Build(source));
}
