/*
 * Enumerates token kinds: literal classes, keywords, punctuation and operators, with EOF closing
 * the list to mark the end of input.
 */
namespace Lorlevio;

public enum T
{
    // literals
    Num, Dec, Str, Ident, Register,
    // keywords
    Dismissed, Student, Lesson, HandIn, Detention, UntilTheBell,
    Homework, LeaveEarly, SkipThis, Form, Nobody, Velberex, Correct, Wrong,
    // punctuation / ops
    LParen, RParen, LBrace, RBrace, LBracket, RBracket,
    Comma, Dot, Colon,
    Assign, Plus, Minus, Star, Slash, Percent,
    EqEq, NotEq, Lt, Gt, Le, Ge,
    AndAnd, OrOr, Bang,
    EOF,
}
