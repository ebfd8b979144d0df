/*
 * Builds each Velberex program to a native executable, runs it, and compares its printed lines, or
 * its exit code, stdout and stderr, with fixed expectations. Lines splits output on newlines and
 * drops empty entries, so Say calls that print no newline join into one expected line.
 */
using static Lorlevio.Tests.Classroom;

namespace Lorlevio.Tests;

/// <summary>Each built program is run, and what it prints is checked.</summary>
public class LanguageTests
{
    [Fact]
    public void L1_students_values_arithmetic_comparisons_and_output()
    {
        // The first value traces as 7*3 - 4/2 + 10%4 = 21 - 2 + 2 = 21. The expected values also
        // show the rules for each kind: a decimal times a whole number stays a decimal ("5.0"), n
        // / 2 on whole numbers gives 3, 1.0 / 3.0 prints six places, and + with words joins each
        // value as it is printed. The two Say calls run together with the next output, giving "no
        // newline7Wrong".
        Assert.Equal(new[] { "21", "5.0", "9.5", "3", "0.333333", "-7", "Correct", "pupils 7 2.5 Correct", "Correct", "no newline7Wrong" }, Lines("""
            Register
            Student n = 7
            Student d = 2.5
            Student w = "pupils"
            Student ok = Correct
            Velberex.VelberexOutput(n * 3 - 4 / 2 + 10 % 4)
            Velberex.VelberexOutput(d * 2)
            Velberex.VelberexOutput(n + d)
            Velberex.VelberexOutput(n / 2)
            Velberex.VelberexOutput(1.0 / 3.0)
            Velberex.VelberexOutput(-n)
            Velberex.VelberexOutput(n > 3 && !ok || n == 7)
            Velberex.VelberexOutput(w + " " + n + " " + d + " " + ok)
            Velberex.VelberexOutput("apple" < "banana")
            Velberex.Say("no newline")
            Velberex.Say(n)
            Velberex.VelberexOutput(Wrong)
            Dismissed
            """));
    }

    [Fact]
    public void L2_checks_detention_and_every_kind_of_loop()
    {
        // "from 1 to 4" includes 4, so there are four passes: one, two, then Detention twice. The
        // UntilTheBell loop skips even numbers and leaves when n reaches 9 before printing it, so
        // 1357. A list, a dictionary's keys and a string's letters are then looped over on one
        // line.
        Assert.Equal(new[] { "one two many many ", "1357", "34abh.e.y." }, Lines("""
            Register
            Homework(i from 1 to 4) {
                Velberex.Checks(i == 1) { Velberex.Say("one ") }
                Detention Velberex.Checks(i == 2) { Velberex.Say("two ") }
                Detention { Velberex.Say("many ") }
            }
            Velberex.VelberexOutput("")
            Student n = 0
            UntilTheBell(n < 10) {
                n = n + 1
                Velberex.Checks(n % 2 == 0) { SkipThis }
                Velberex.Checks(n > 7) { LeaveEarly }
                Velberex.Say(n)
            }
            Velberex.VelberexOutput("")
            Homework(x in [3, 4]) { Velberex.Say(x) }
            Homework(k in {"a": 1, "b": 2}) { Velberex.Say(k) }
            Homework(c in "hey") { Velberex.Say(c + ".") }
            Velberex.VelberexOutput("")
            Dismissed
            """));
    }

    [Fact]
    public void L3_lessons_hand_in_recurse_copy_per_shape_and_fall_off_the_end()
    {
        // Fact(10) = 3628800. Quiet hands nothing back and gives 0 for the number it was given.
        // Marks(Wrong) falls past its only HandIn and gives an empty list, matching the list it
        // hands back elsewhere.
        Assert.Equal(new[] { "3628800", "6", "five!", "0", "[]", "hihi" }, Lines("""
            Register
            Lesson Fact(n) {
                Velberex.Checks(n <= 1) { HandIn 1 }
                HandIn n * Fact(n - 1)
            }
            Lesson Echo(x) {
                HandIn x
            }
            Lesson Quiet(x) {
                Student y = x
            }
            Lesson Marks(full) {
                Velberex.Checks(full) { HandIn [1] }
            }
            Lesson Greet(name, times) {
                Homework(i from 1 to times) { Velberex.Say(name) }
                Velberex.VelberexOutput("")
            }
            Velberex.VelberexOutput(Fact(10))
            Velberex.VelberexOutput(Echo(5) + 1)
            Velberex.VelberexOutput(Echo("five") + "!")
            Velberex.VelberexOutput(Quiet(3))
            Velberex.VelberexOutput(Marks(Wrong))
            Greet("hi", 2)
            Dismissed
            """));
    }

    [Fact]
    public void L4_forms_made_full_or_empty_read_set_nested_shown_and_compared()
    {
        // Pupil() with no arguments fills every field with its empty value: "", 0, Nobody for a
        // Form field, and [] for a list. After q is filled in field by field, p == q compares
        // contents and is Correct, and it turns Wrong once the marks differ.
        Assert.Equal(new[]
        {
            "Pupil(name: \"\", mark: 0, home: Nobody, subjects: [])",
            "Pupil(name: \"Ann\", mark: 12, home: Address(town: \"Leeds\"), subjects: [\"maths\"])",
            "Leeds 12", "Correct", "Wrong", "Nobody",
        }, Lines("""
            Register
            Form Address { town: words }
            Form Pupil { name: words, mark: number, home: Address, subjects: list of words }
            Student p = Pupil("Ann", 12, Address("Leeds"), ["maths"])
            Student q = Pupil()
            Velberex.VelberexOutput(q)
            q.name = "Ann"
            q.mark = 12
            q.home = Address("Leeds")
            Velberex.Add(q.subjects, "maths")
            Velberex.VelberexOutput(p)
            Velberex.VelberexOutput(p.home.town + " " + p.mark)
            Velberex.VelberexOutput(p == q)
            q.mark = 13
            Velberex.VelberexOutput(p == q)
            q.home = Nobody
            Velberex.VelberexOutput(q.home)
            Dismissed
            """));
    }

    [Fact]
    public void L5_lists_and_their_tools()
    {
        // Tracing xs: [5,3,8], then [6,3,8], then [6,3,8,1], so 6+1=7. RemoveAt(1) gives [6,8,1].
        // Pop returns 1 and leaves [6,8]. Sort, then Reverse, gives [8,6], with sum 14, max 8, min
        // 6. Find gives index 1 for 6 and -1 when the value is missing. SortBy "mark" orders Cy 2,
        // Bo 7, Al 9. Contains on an empty list is Wrong.
        Assert.Equal(new[]
        {
            "7", "[6, 8, 1]", "1", "[6, 8]", "[8, 6]", "14 8 6", "Correct 1 -1", "a-b-c", "[\"x\", \"y\", \"z\"]", "2",
            "CyBoAl", "Al", "[\"first\"]", "Wrong", "[[1, 2], [3]]",
        }, Lines("""
            Register
            Form Pupil { name: words, mark: number }
            Student xs = [5, 3, 8]
            xs[0] = 6
            Velberex.Add(xs, 1)
            Velberex.VelberexOutput(xs[0] + xs[3])
            Velberex.RemoveAt(xs, 1)
            Velberex.VelberexOutput(xs)
            Velberex.VelberexOutput(Velberex.Pop(xs))
            Velberex.Sort(xs)
            Velberex.VelberexOutput(xs)
            Velberex.Reverse(xs)
            Velberex.VelberexOutput(xs)
            Velberex.VelberexOutput(Velberex.Sum(xs) + " " + Velberex.Max(xs) + " " + Velberex.Min(xs))
            Velberex.VelberexOutput(Velberex.Contains(xs, 6) + " " + Velberex.Find(xs, 6) + " " + Velberex.Find(xs, 99))
            Velberex.VelberexOutput(Velberex.Join(["a", "b", "c"], "-"))
            Velberex.VelberexOutput(Velberex.Split("x,y,z", ","))
            Velberex.VelberexOutput(Velberex.Length(xs))
            Student ps = [Pupil("Bo", 7), Pupil("Al", 9), Pupil("Cy", 2)]
            Velberex.SortBy(ps, "mark")
            Velberex.VelberexOutput(ps[0].name + ps[1].name + ps[2].name)
            Velberex.SortBy(ps, "name")
            Velberex.VelberexOutput(ps[0].name)
            Student e = []
            Velberex.Add(e, "first")
            Velberex.VelberexOutput(e)
            Student f = []
            Velberex.VelberexOutput(Velberex.Contains(f, 2.5))
            Velberex.VelberexOutput([[1, 2], [3]])
            Dismissed
            """));
    }

    [Fact]
    public void L6_dictionaries_and_their_tools()
    {
        // Setting "art" again keeps its place, so after removing "maths" the keys stay in
        // first-set order, [art, music], and d["art"] + d["music"] is 10 + 4 = 14. GetOr gives its
        // default for a missing key, 0 or "none". The loop over d visits keys in that same order.
        Assert.Equal(new[]
        {
            "14", "Correct Wrong", "0", "[\"art\", \"music\"]", "[10, 4]", "2", "art=10 music=4 {\"art\": 10, \"music\": 4}",
            "{\"x\": 1.5}", "none",
        }, Lines("""
            Register
            Student d = {"maths": 7, "art": 9}
            d["music"] = 4
            d["art"] = 10
            Velberex.VelberexOutput(d["art"] + d["music"])
            Velberex.VelberexOutput(Velberex.Has(d, "maths") + " " + Velberex.Has(d, "pe"))
            Velberex.VelberexOutput(Velberex.GetOr(d, "pe", 0))
            Velberex.Remove(d, "maths")
            Velberex.VelberexOutput(Velberex.Keys(d))
            Velberex.VelberexOutput(Velberex.Values(d))
            Velberex.VelberexOutput(Velberex.Length(d))
            Homework(k in d) { Velberex.Say(k + "=" + d[k] + " ") }
            Velberex.VelberexOutput(d)
            Student e = {}
            e["x"] = 1.5
            Velberex.VelberexOutput(e)
            Student g = {}
            Velberex.VelberexOutput(Velberex.GetOr(g, "y", "none"))
            Dismissed
            """));
    }

    [Fact]
    public void L7_word_tools()
    {
        // Trim leaves "Hello World", 11 letters. Find gives 4, the first "o", counting from 0.
        // Part(t, 6, 5) takes five letters from position 6, "World", and t[4] is "o".
        // ToNumber("42") + 1 is 43, and ToDecimal("2.5") * 2 prints as 5.0.
        Assert.Equal(new[] { "11", "HELLO WORLDhello world", "Correct 4 -1", "World", "43", "Correct Wrong", "5.0", "Correct Wrong", "o" }, Lines("""
            Register
            Student t = Velberex.Trim("  Hello World  ")
            Velberex.VelberexOutput(Velberex.Length(t))
            Velberex.VelberexOutput(Velberex.Upper(t) + Velberex.Lower(t))
            Velberex.VelberexOutput(Velberex.Contains(t, "World") + " " + Velberex.Find(t, "o") + " " + Velberex.Find(t, "z"))
            Velberex.VelberexOutput(Velberex.Part(t, 6, 5))
            Velberex.VelberexOutput(Velberex.ToNumber("42") + 1)
            Velberex.VelberexOutput(Velberex.IsNumber("-42") + " " + Velberex.IsNumber("4x"))
            Velberex.VelberexOutput(Velberex.ToDecimal("2.5") * 2)
            Velberex.VelberexOutput(Velberex.IsDecimal("2.5") + " " + Velberex.IsDecimal("abc"))
            Velberex.VelberexOutput(t[4])
            Dismissed
            """));
    }

    [Fact]
    public void L8_maths_and_how_decimals_are_shown()
    {
        // Root always gives a decimal ("4.0"), and Power of whole numbers gives a whole number.
        // Round takes halves away from zero: 2.5 gives 3 and -2.5 gives -3. Fixed gives exactly
        // the asked number of places, even on a whole number ("2.000"). The other values show
        // decimals printed with up to six places and no extra trailing zeros, so 0.1 + 0.2 prints
        // "0.3", while at least one place stays, as in "4.0".
        Assert.Equal(new[] { "4.0", "1024", "2.25", "3 2.5", "2 3 3 -3", "3.14", "3.141593", "1234567.891", "0.000001", "2.000", "-0.5", "0.3" }, Lines("""
            Register
            Velberex.VelberexOutput(Velberex.Root(16))
            Velberex.VelberexOutput(Velberex.Power(2, 10))
            Velberex.VelberexOutput(Velberex.Power(1.5, 2))
            Velberex.VelberexOutput(Velberex.Absolute(-3) + " " + Velberex.Absolute(-2.5))
            Velberex.VelberexOutput(Velberex.Floor(2.7) + " " + Velberex.Ceil(2.1) + " " + Velberex.Round(2.5) + " " + Velberex.Round(-2.5))
            Velberex.VelberexOutput(Velberex.Fixed(3.14159, 2))
            Velberex.VelberexOutput(Velberex.Pi())
            Velberex.VelberexOutput(1234567.891)
            Velberex.VelberexOutput(0.000001)
            Velberex.VelberexOutput(Velberex.Fixed(2, 3))
            Velberex.VelberexOutput(-0.5)
            Velberex.VelberexOutput(0.1 + 0.2)
            Dismissed
            """));
    }

    [Fact]
    public void L9_listening_asks_again_after_a_bad_number_and_leaves_when_nobody_answers()
    {
        const string ask = """
            Register
            Velberex.Say("Name? ")
            Student n = Velberex.Listen()
            Student a = Velberex.ListenNumber()
            Student d = Velberex.ListenDecimal()
            Velberex.VelberexOutput(n + " " + (a + 1) + " " + (d * 2))
            Dismissed
            """;
        // "abc" is refused by ListenNumber and "x" by ListenDecimal. Each refusal prints its
        // message to stdout and asks again, so 41 and 1.25 are the answers used: 41 + 1 = 42 and
        // 1.25 * 2 = 2.5.
        Assert.Equal("Name? Velberex: That's not a number. Try again.\nVelberex: That's not a number. Try again.\nAnn 42 2.5\n",
                     Run(ask, "Ann\nabc\n41\nx\n1.25\n").Out);
        // Input ends after the name, so ListenNumber finds nobody answering. The program exits 1,
        // with only the prompt on stdout and the message on stderr.
        var (code, output, err) = Run(ask, "Ann\n");
        Assert.Equal(1, code);
        Assert.Equal("Name? ", output);
        Assert.Equal("Velberex: Nobody is answering. I'm leaving.\n", err);
        // Ending before ListenDecimal gives the same message.
        Assert.Equal("Velberex: Nobody is answering. I'm leaving.\n", Run(ask, "Ann\n3\n").Err);
    }

    [Fact]
    public void L10_luck_stays_in_range_and_keeps_every_item()
    {
        // Runs three times because the values are random. Only ranges and facts that shuffling
        // can't change are checked, such as the sum and length, and the sorted list.
        for (int i = 0; i < 3; i++)
            Assert.Equal(new[] { "Correct", "Correct", "Correct", "15 5", "[1, 2, 3, 4, 5]" }, Lines("""
                Register
                Student r = Velberex.Random()
                Velberex.VelberexOutput(r >= 0.0 && r < 1.0)
                Student p = Velberex.Pick(3, 5)
                Velberex.VelberexOutput(p >= 3 && p <= 5)
                Student xs = [1, 2, 3, 4, 5]
                Velberex.VelberexOutput(Velberex.Contains(xs, Velberex.Choose(xs)))
                Velberex.Shuffle(xs)
                Velberex.VelberexOutput(Velberex.Sum(xs) + " " + Velberex.Length(xs))
                Velberex.Sort(xs)
                Velberex.VelberexOutput(xs)
                Dismissed
                """));
    }

    [Fact]
    public void L11_copy_makes_a_new_one_and_same_tells_them_apart()
    {
        // b = a makes b the same list, so adding through b changes a. Copy makes c separate. ==
        // compares contents, while Same is Correct only for the one value, so a == b, c == [1, 2]
        // and Same(a, b) are Correct and Same(a, c) is Wrong. A copied Form and a copied
        // dictionary also change apart from their originals.
        Assert.Equal(new[] { "[1, 2, 3] [1, 2]", "Correct Wrong Correct Correct", "Ann Bo Wrong", "1" }, Lines("""
            Register
            Form Pupil { name: words }
            Student a = [1, 2]
            Student b = a
            Student c = Velberex.Copy(a)
            Velberex.Add(b, 3)
            Velberex.VelberexOutput(a + " " + c)
            Velberex.VelberexOutput(Velberex.Same(a, b) + " " + Velberex.Same(a, c) + " " + (a == b) + " " + (c == [1, 2]))
            Student p = Pupil("Ann")
            Student q = Velberex.Copy(p)
            q.name = "Bo"
            Velberex.VelberexOutput(p.name + " " + q.name + " " + Velberex.Same(p, q))
            Student d = {"x": 1}
            Student e = Velberex.Copy(d)
            e["x"] = 2
            Velberex.VelberexOutput(d["x"])
            Dismissed
            """));
    }

    [Fact]
    public void L12_run_time_mistakes_end_with_velberexs_words()
    {
        // One program holds every mistake. The number read first picks which branch runs, so a
        // single build covers all eight cases. Case 7 doubles a string without end until memory
        // runs out. Case 8 shows that dividing decimals by 0.0 is refused the same way as whole
        // numbers.
        const string mistakes = """
            Register
            Student which = Velberex.ListenNumber()
            Student xs = [1]
            Form F { x: number }
            Student f = F()
            f = Nobody
            Student s = "paper"
            Velberex.Checks(which == 1) { Velberex.VelberexOutput(10 / (which - 1)) }
            Velberex.Checks(which == 2) { Velberex.VelberexOutput(xs[5]) }
            Velberex.Checks(which == 3) { Velberex.VelberexOutput("abc"[3]) }
            Velberex.Checks(which == 4) { Velberex.VelberexOutput({"a": 1}["b"]) }
            Velberex.Checks(which == 5) { Velberex.Pop(xs) Velberex.Pop(xs) }
            Velberex.Checks(which == 6) { Velberex.VelberexOutput(f.x) }
            Velberex.Checks(which == 7) { UntilTheBell(Correct) { s = s + s } }
            Velberex.Checks(which == 8) { Velberex.VelberexOutput(1.0 / 0.0) }
            Dismissed
            """;
        string[] said =
        {
            "You can't divide by zero. See me after class.",
            "There's no item 5. That list only holds 1 in total.",
            "There's no letter 3. Those words only hold 3 in total.",
            "There's no entry called \"b\" in that dictionary.",
            "You can't Pop from an empty list.",
            "That Form hasn't been filled in. It's Nobody, so it has no fields.",
            "I've run out of paper. (Your program used too much memory.)",
            "You can't divide by zero. See me after class.",
        };
        // Compiled once, then run with inputs 1 to 8. Each run must exit 1, print nothing to
        // stdout, and give its message on stderr.
        string exe = Compiled(mistakes);
        for (int i = 0; i < said.Length; i++)
        {
            var (code, output, err) = Exec(new System.Diagnostics.ProcessStartInfo(exe), $"{i + 1}\n");
            Assert.Equal(1, code);
            Assert.Equal("", output);
            Assert.Equal($"Velberex: {said[i]}\n", err);
        }
    }
}
