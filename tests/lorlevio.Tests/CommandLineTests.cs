/*
 * Runs the built compiler as a child process on source files written into a fresh temp folder, one
 * folder per test. The tests check exit codes, stdout and stderr, and the programs it writes.
 * Classroom.Cli points TMPDIR at that folder, so the mood file read and written across runs in J8
 * belongs to that test alone.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using static Lorlevio.Tests.Classroom;

namespace Lorlevio.Tests;

public class CommandLineTests
{
    /// <summary>
    /// A program that prints one line. Several tests build it under different flags.
    /// </summary>
    const string Hello = "Register\nVelberex.VelberexOutput(\"Good morning, class\")\nDismissed\n";

    /// <summary>
    /// Writes the source under the given name into a new folder and returns that folder.
    /// </summary>
    static string Class(string source, string name = "hello.velberex")
    {
        string dir = NewDir();
        File.WriteAllText(Path.Combine(dir, name), source);
        return dir;
    }

    [Fact]
    public void J1_compiles_to_a_program_named_after_the_file()
    {
        string dir = Class(Hello);
        var (code, output, _) = Cli(dir, "hello.velberex");
        Assert.Equal(0, code);
        Assert.StartsWith("Class dismissed. Built hello (", output);
        string exe = Path.Combine(dir, "hello");
        // 0b111_101_101 is the Unix mode rwxr-xr-x.
        Assert.Equal((UnixFileMode)0b111_101_101, File.GetUnixFileMode(exe));
        Assert.Equal("Good morning, class\n", Exec(new ProcessStartInfo(exe), "").Out);
    }

    [Fact]
    public void J2_o_names_the_program_and_adds_exe_for_windows()
    {
        string dir = Class(Hello);
        Assert.Equal(0, Cli(dir, "hello.velberex", "-o", "greet").Code);
        Assert.True(File.Exists(Path.Combine(dir, "greet")));
        Assert.Equal(0, Cli(dir, "hello.velberex", "-o", "greet", "--target", "windows").Code);
        Assert.True(File.Exists(Path.Combine(dir, "greet.exe")));
    }

    [Fact]
    public void J3_run_passes_on_the_output_and_the_exit_code()
    {
        var (code, output, _) = Cli(Class(Hello), "hello.velberex", "--run");
        Assert.Equal(0, code);
        Assert.EndsWith("Good morning, class\n", output);

        // The divisor is the length of an empty string, so the program compiles and only fails at
        // run time. Exit code 1 shows --run passes that failure on.
        var bad = Cli(Class("Register\nVelberex.VelberexOutput(1 / Velberex.Length(\"\"))\nDismissed\n"), "hello.velberex", "--run");
        Assert.Equal(1, bad.Code);
        Assert.Contains("You can't divide by zero", bad.Err);

        // A Windows program can't be run here, so --run refuses it.
        var other = Cli(Class(Hello), "hello.velberex", "--run", "--target", "windows");
        Assert.Equal(1, other.Code);
        Assert.Contains("for another operating system", other.Err);
    }

    [Fact]
    public void J4_windows_target_writes_a_console_pe32_plus_importing_kernel32()
    {
        string dir = Class(Hello);
        Assert.Equal(0, Cli(dir, "hello.velberex", "--target", "windows").Code);
        byte[] b = File.ReadAllBytes(Path.Combine(dir, "hello.exe"));
        Assert.Equal("MZ", Encoding.ASCII.GetString(b, 0, 2));
        // Offset 0x3C of the DOS header holds the position of the PE signature. The optional
        // header starts 24 bytes after it: 4 bytes of signature plus the 20-byte file header.
        int pe = BitConverter.ToInt32(b, 0x3C), opt = pe + 24;
        Assert.Equal("PE\0\0", Encoding.ASCII.GetString(b, pe, 4));
        Assert.Equal(0x8664, BitConverter.ToUInt16(b, pe + 4));            // AMD64
        Assert.Equal(0x20B, BitConverter.ToUInt16(b, opt));                // PE32+
        Assert.Equal(3, BitConverter.ToUInt16(b, opt + 68));               // console
        // The file header gives the section count at +6 and the optional header size at +20. Each
        // 40-byte section header holds the name, virtual size at +8, address at +12 and file
        // offset of its data at +20.
        var sections = Enumerable.Range(0, BitConverter.ToUInt16(b, pe + 6))
            .Select(i => opt + BitConverter.ToUInt16(b, pe + 20) + 40 * i)
            .Select(s => (Name: Encoding.ASCII.GetString(b, s, 8).TrimEnd('\0'), Va: BitConverter.ToUInt32(b, s + 12),
                          Size: BitConverter.ToUInt32(b, s + 8), Raw: BitConverter.ToUInt32(b, s + 20))).ToList();
        // AddressOfEntryPoint. It must fall inside .text.
        uint entry = BitConverter.ToUInt32(b, opt + 16);
        var text = sections.Single(s => s.Name == ".text");
        Assert.InRange(entry, text.Va, text.Va + text.Size - 1);
        // Turns an address in memory into a file offset through the section that holds it.
        int Offset(uint rva) { var s = sections.First(x => rva >= x.Va && rva < x.Va + x.Size); return (int)(rva - s.Va + s.Raw); }
        // In PE32+ the data directories begin 112 bytes into the optional header. The second
        // 8-byte entry is the import table.
        int imports = Offset(BitConverter.ToUInt32(b, opt + 112 + 8));
        // Offset 12 of the first import descriptor holds the address of the DLL name.
        int name = Offset(BitConverter.ToUInt32(b, imports + 12));
        Assert.Equal("KERNEL32.dll", Encoding.ASCII.GetString(b, name, 12), ignoreCase: true);

        var refused = Cli(dir, "hello.velberex", "--target", "mac");
        Assert.Equal(1, refused.Code);
        Assert.Contains("target must be 'windows' or 'linux'", refused.Err);
    }

    [Fact]
    public void J5_pause_waits_for_enter_even_after_a_mistake()
    {
        // The first output line succeeds, then item 3 of a one-item list fails.
        string dir = Class("Register\nVelberex.VelberexOutput(\"done\")\nVelberex.VelberexOutput([1][3])\nDismissed\n");
        Assert.Equal(0, Cli(dir, "hello.velberex", "--pause").Code);
        var (code, output, err) = Exec(new ProcessStartInfo(Path.Combine(dir, "hello")), "\n");
        Assert.Equal(1, code);
        Assert.Contains("There's no item 3", err);
        // The pause prompt goes to stdout after a blank line, even though the program ended with
        // an error.
        Assert.Equal("done\n\nPress Enter to close this window...", output);
    }

    [Fact]
    public void J6_dump_prints_the_machine_code_sixteen_bytes_a_row()
    {
        var (code, output, _) = Cli(Class(Hello), "hello.velberex", "--dump");
        Assert.Equal(0, code);
        var n = int.Parse(Regex.Match(output, @"Machine code \((\d+) bytes\):").Groups[1].Value);
        var rows = Regex.Matches(output, @"^([0-9A-F]{4}):  ((?:[0-9A-F]{2} ?)+)$", RegexOptions.Multiline);
        // A dump of n bytes has n/16 rows, rounded up. For example, 40 bytes give 3 rows.
        Assert.Equal((n + 15) / 16, rows.Count);
        // Row offsets are hex, so the second row starts at 0010, which is 16.
        Assert.Equal("0010", rows[1].Groups[1].Value);
        Assert.Equal(16, rows[0].Groups[2].Value.Split(' ').Length);
    }

    [Fact]
    public void J7_help_with_no_arguments_h_or_help()
    {
        string dir = NewDir();
        // No arguments, -h and --help must all print the same help text and exit 0.
        foreach (var args in new[] { Array.Empty<string>(), new[] { "-h" }, new[] { "--help" } })
        {
            var (code, output, _) = Cli(dir, args);
            Assert.Equal(0, code);
            Assert.Contains("lorlevio studio [folder]", output);
            Assert.Contains("--target <os>", output);
        }
    }

    [Fact]
    public void J8_mistakes_and_a_mood_that_lasts_half_an_hour()
    {
        string dir = Class("Register\nStudent x = 1\nx = \"one\"\nDismissed\n", "bad.velberex");
        File.WriteAllText(Path.Combine(dir, "hello.velberex"), Hello);
        string moodFile = Path.Combine(dir, "lorlevio-mood.txt");

        var missing = Cli(dir, "gone.velberex");
        Assert.Equal(1, missing.Code);
        Assert.Contains("I can't find 'gone.velberex'. Did the dog eat your homework?", missing.Err);

        var first = Cli(dir, "bad.velberex");
        Assert.Equal(1, first.Code);
        Assert.Equal("Velberex is disappointed in you.\n  bad.velberex, line 3: 'x' holds a number, but you gave it words. Wrong answer.\n", first.Err);
        var second = Cli(dir, "bad.velberex");
        Assert.StartsWith("Velberex sighs. That's two mistakes in a row.", second.Err);
        Assert.EndsWith("Read the message properly this time.\n", second.Err);
        // The mood file holds a failure count before the "|". The line written below shows a Unix
        // time in seconds after it.
        Assert.StartsWith("2|", File.ReadAllText(moodFile));

        Assert.StartsWith("Velberex: Better.\n", Cli(dir, "hello.velberex").Out);
        // A successful build sets the count back to 0.
        Assert.StartsWith("0|", File.ReadAllText(moodFile));

        // Three failures 31 minutes ago are forgotten.
        File.WriteAllText(moodFile, $"3|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 31 * 60}");
        Assert.StartsWith("Velberex is disappointed in you.", Cli(dir, "bad.velberex").Err);
        // Within the half hour they are not.
        File.WriteAllText(moodFile, $"3|{DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 29 * 60}");
        Assert.StartsWith("VELBEREX IS FURIOUS. Four in a row. DETENTION!", Cli(dir, "bad.velberex").Err);
    }
}
