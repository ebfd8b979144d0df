namespace Lorlevio;

/// <summary>
/// Velberex's mood is tracked across separate runs of the compiler. Each failure
/// makes him angrier; one success miraculously restores him to calm. Genuinely
/// weird for a compiler to need state between invocations, but extremely in
/// character for a show about an 11-year-old who holds a grudge.
///
/// The state is a small file in the OS temp directory, with a timestamp.
/// After 30 minutes of anger, Velberex cools off on his own.
/// </summary>
public static class Mood
{
    /// <summary>
    /// One shared file in the user's temp directory, so every run by that user sees the same mood.
    /// </summary>
    private static readonly string FilePath =
        Path.Combine(Path.GetTempPath(), "lorlevio-mood.txt");

    /// <summary>
    /// When false, state is neither read nor written and the mood lasts only for this process.
    /// </summary>
    public static bool Persist = true;

    private static int streak;      // consecutive failures
    private static bool loaded;

    private static void Load()
    {
        // The flag is set before the read, so a failed read is not retried during this run.
        if (loaded) return;
        loaded = true;
        if (!Persist) return;
        try
        {
            var parts = File.ReadAllText(FilePath).Split('|');
            if (parts.Length == 2 && int.TryParse(parts[0], out int n)
                && long.TryParse(parts[1], out long t)
                && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t < 30 * 60)
            {
                // A stale or malformed file leaves streak at 0.
                streak = n;
            }
        }
        catch { /* no state, or unreadable - Velberex starts fresh */ }
    }

    private static void Save()
    {
        if (!Persist) return;
        try { File.WriteAllText(FilePath, $"{streak}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}"); }
        catch { /* not fatal */ }
    }

    public static int Level { get { Load(); return streak; } }

    /// <summary>Returns his anger level after this failure.</summary>
    public static int Fail()
    {
        Load();
        streak++;
        Save();
        return streak;
    }

    /// <summary>He cools off. Returns how angry he was a moment ago.</summary>
    public static int Success()
    {
        Load();
        int was = streak;
        streak = 0;
        // Saving only when there was anger avoids writing the file on repeated successes.
        if (was > 0) Save();
        return was;
    }

    // Opening crescendoes: disappointed -> angry -> furious -> calling parents.
    public static string Opening(int level) => level switch
    {
        > 4 => $"VELBEREX HAS CALLED YOUR PARENTS. ({level} mistakes in a row.)",
        4   => "VELBEREX IS FURIOUS. Four in a row. DETENTION!",
        3   => "Velberex is angry. Three in a row. Are you even listening?",
        2   => "Velberex sighs. That's two mistakes in a row.",
        _   => "Velberex is disappointed in you.",
    };

    // May be "", which prints nothing - Velberex isn't adding anything this time.
    public static string Closing(int level) => level switch
    {
        > 4 => "Go and make a cup of tea. Then try again.",
        4   => "Sit down, breathe, and look at the line number.",
        3   => "The error tells you exactly what's wrong. Read it out loud.",
        2   => "Read the message properly this time.",
        _   => "",
    };

    // `was` is the level just before the success reset it.
    // Returns "" when nothing's worth saying - the caller skips printing then.
    public static string Relief(int was) => was switch
    {
        >= 4 => "FINALLY. I knew you could do it. Don't make me ask twice.",
        3    => "Finally. Was that so hard?",
        2    => "Better.",
        _    => "",
    };

    // For the short status output.
    public static string Short(int level) => level switch
    {
        >= 4 => "VELBEREX IS FURIOUS",
        3    => "Velberex is angry",
        2    => "Velberex is impatient",
        1    => "Velberex is disappointed",
        _    => "Velberex is pleased",
    };
}
