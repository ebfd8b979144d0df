using static Lorlevio.Tests.Classroom;

namespace Lorlevio.Tests;

/// <summary>The rules the jobs rest on: what is refused, and on which line.</summary>
public class RuleTests
{
    [Theory]
    [InlineData("Student x = 1\nx = \"one\"", 3, "'x' holds a number, but you gave it words. Wrong answer.")]
    [InlineData("Student xs = [1, \"a\"]", 2, "Everything in a list must be the same kind")]
    [InlineData("Velberex.Checks(1) { }", 2, "Velberex.Checks needs Correct or Wrong, but you gave it a number.")]
    [InlineData("Student x = 1\nStudent y = x + Correct", 3, "'+' needs numbers on both sides")]
    [InlineData("\nStudent x = 1 # 2", 3, "I don't know what '#' is.")]
    [InlineData("Velberex.Say(\"unfinished)", 2, "You opened a quote and never closed it.")]
    [InlineData("Velberex.Say(Nope(1))", 2, "There is no Lesson called 'Nope'.")]
    [InlineData("Lesson Two(a, b) { HandIn a }\nVelberex.Say(Two(1))", 3, "Lesson 'Two' needs 2 answers but you gave 1.")]
    [InlineData("Form P { a: number, b: words }\nStudent p = P(1)", 3, "Give all of them, or none to start empty.")]
    [InlineData("Student p = 1\nVelberex.Say(p.name)", 3, "You can only use .name on a Form, but this is a number.")]
    [InlineData("LeaveEarly", 2, "You can't LeaveEarly when you're not in a loop.")]
    [InlineData("Velberex.Length(\"a\")", 2, "That line does nothing.")]
    [InlineData("Student d = {\"a\": 1}\nd[\"b\"] = \"two\"", 3, "That dictionary holds numbers, but you gave it words.")]
    public void Kind_and_grammar_mistakes_name_their_line(string body, int line, string words)
    {
        // Only the line and a part of the message are checked, so the rest of the wording can
        // change.
        var e = Refused($"Register\n{body}\nDismissed\n");
        Assert.Equal(line, e.Line);
        Assert.Contains(words, e.Message);
    }

    [Fact]
    public void Program_must_register_and_be_dismissed()
    {
        // The three cases: Register missing, Dismissed missing, and code after Dismissed.
        Assert.Contains("Start your program with Register", Refused("Velberex.Say(1)\nDismissed").Message);
        Assert.Contains("Finish your program with Dismissed", Refused("Register\nVelberex.Say(1)\n").Message);
        Assert.Contains("Why are you still talking?", Refused("Register\nDismissed\nVelberex.Say(1)").Message);
    }

    [Fact]
    public void An_empty_list_or_dictionary_learns_its_kind_from_its_first_use()
    {
        Assert.Equal(new[] { "3.5", "{\"a\": 1}" }, Lines("""
            Register
            Student xs = []
            Velberex.Add(xs, 2.5)
            Velberex.VelberexOutput(xs[0] + 1)
            Student d = {}
            d["a"] = 1
            Velberex.VelberexOutput(d)
            Dismissed
            """));
        var e = Refused("Register\nStudent xs = []\nVelberex.Add(xs, 2.5)\nVelberex.Add(xs, \"a\")\nDismissed");
        Assert.Equal((4, "That holds decimals, so Velberex.Add wants a decimal here, but you gave words."), (e.Line, e.Message));
    }

    [Fact]
    public void An_empty_list_or_dictionary_that_never_learns_says_which_it_is()
    {
        // Looping over or indexing a list or dictionary that never gets a value is refused, and
        // the message says which of the two it is.
        Assert.StartsWith("I don't know what's in that list yet.", Refused("Register\nStudent xs = []\nHomework(x in xs) { }\nDismissed").Message);
        Assert.StartsWith("I don't know what's in that dictionary yet.", Refused("Register\nStudent d = {}\nHomework(k in d) { }\nDismissed").Message);
        Assert.StartsWith("I don't know what's in that list yet.", Refused("Register\nStudent xs = []\nVelberex.Say(xs[0])\nDismissed").Message);
        Assert.StartsWith("I don't know what's in that dictionary yet.", Refused("Register\nStudent d = {}\nVelberex.Say(d[\"a\"])\nDismissed").Message);
    }

    [Fact]
    public void A_lesson_that_calls_itself_first_learns_what_it_hands_back_from_a_plain_HandIn()
    {
        // The recursive call's kind is unknown at first. It is learned from the plain HandIn "" as
        // words, so Stars(n - 1) + "*" joins words.
        Assert.Equal(new[] { "***" }, Lines("""
            Register
            Lesson Stars(n) {
                Velberex.Checks(n > 0) { HandIn Stars(n - 1) + "*" }
                HandIn ""
            }
            Velberex.VelberexOutput(Stars(3))
            Dismissed
            """));
        // Its only HandIn is the call to itself, so no kind can be learned.
        var loop = Refused("Register\nLesson Loop(n) {\n    HandIn Loop(n)\n}\nVelberex.Say(Loop(1))\nDismissed");
        Assert.Contains("I can't tell what 'Loop' hands back", loop.Message);
        var mixed = Refused("Register\nLesson Mixed(n) {\n    Velberex.Checks(n > 0) { HandIn 1 }\n    HandIn \"one\"\n}\nVelberex.Say(Mixed(1))\nDismissed");
        Assert.Equal(4, mixed.Line);
        Assert.Contains("hands back a number in one place but words here", mixed.Message);
    }
}
