/*
 * Turns source text into a token list in which each token records its line, and always ends with
 * an EOF token. Lex loops: SkipTrivia passes over whitespace and comments while counting newlines,
 * then the current character picks a branch for numbers, names or keywords, or quoted strings, and
 * anything else goes to Symbol for operators and punctuation. Cur and Next read ahead without
 * index errors by returning '\0' past the end. An unknown character or an unclosed string throws
 * VelberexError with its line.
 */
namespace Lorlevio;

/// <summary>
/// Exception that keeps the source line where the lexing problem was found, next to its message.
/// </summary>
public class VelberexError : Exception
{
    public int Line;
    public VelberexError(int line, string msg) : base(msg) { Line = line; }
}

public record Token(T Type, string Text, int Line);

public class Lexer
{
    private readonly string src;
    private int pos, line = 1;

    public Lexer(string source) => src = source;

    /// <summary>
    /// Returning '\0' past the end lets every scanning loop stop without its own bounds check.
    /// </summary>
    char Cur  => pos < src.Length ? src[pos] : '\0';
    char Next => pos + 1 < src.Length ? src[pos + 1] : '\0';

    public List<Token> Lex()
    {
        var result = new List<Token>();
        while (true)
        {
            SkipTrivia();
            if (pos >= src.Length) break;

            char c = Cur;

            // --- numbers: 65, 3.14 ---
            if (char.IsDigit(c))
            {
                int start = pos;
                while (char.IsDigit(Cur)) pos++;
                // A dot only continues the number when a digit follows, so "3.14" becomes one Dec
                // token while "3." becomes Num "3" then Dot.
                if (Cur == '.' && char.IsDigit(Next))
                {
                    pos++;
                    while (char.IsDigit(Cur)) pos++;
                    result.Add(new Token(T.Dec, src[start..pos], line));
                }
                else
                    result.Add(new Token(T.Num, src[start..pos], line));
                continue;
            }

            // --- names and keywords ---
            if (char.IsLetter(c) || c == '_')
            {
                int start = pos;
                while (char.IsLetterOrDigit(Cur) || Cur == '_') pos++;
                string word = src[start..pos];
                // Lookup is case-sensitive with the default comparer, so "Register" is a keyword
                // but "register" is an Ident.
                result.Add(new Token(Keywords.TryGetValue(word, out var kw) ? kw : T.Ident, word, line));
                continue;
            }

            // --- strings: "back a in a bit" ---
            if (c == '"')
            {
                int startLine = line;
                pos++;
                int start = pos;
                while (Cur != '"')
                {
                    // A string cannot span lines, so a newline before the closing quote is an
                    // error just like end of input.
                    if (Cur == '\0' || Cur == '\n')
                        throw new VelberexError(startLine,
                            "You opened a quote and never closed it. Finish your sentences.");
                    // Skips the escaped character so \" does not close the string; the token text
                    // keeps the backslash unprocessed. A newline or NUL is never skipped, so it still
                    // ends the scan.
                    if (Cur == '\\' && Next is not ('\n' or '\0')) pos++;
                    pos++;
                }
                // The token text leaves out both quotes, and the following pos++ steps past the
                // closing one.
                result.Add(new Token(T.Str, src[start..pos], startLine));
                pos++;
                continue;
            }

            result.Add(Symbol());
        }
        result.Add(new Token(T.EOF, "", line));
        return result;
    }

    Token Symbol()
    {
        // two-character operators first, or `<=` lexes as Lt then Assign
        var pair = (Cur, Next) switch
        {
            ('=', '=') => (T.EqEq, 2),
            ('!', '=') => (T.NotEq, 2),
            ('<', '=') => (T.Le, 2),
            ('>', '=') => (T.Ge, 2),
            ('&', '&') => (T.AndAnd, 2),
            ('|', '|') => (T.OrOr, 2),
            _ => ((T, int)?)null,
        };
        // Matches only when one of the two-character pairs was found; the null case falls through
        // to single characters.
        if (pair is (T t2, int len))
        {
            var tok = new Token(t2, src.Substring(pos, len), line);
            pos += len;
            return tok;
        }
        char ch = Cur;
        T t = ch switch
        {
            '(' => T.LParen, ')' => T.RParen, '{' => T.LBrace, '}' => T.RBrace,
            '[' => T.LBracket, ']' => T.RBracket, ',' => T.Comma, '.' => T.Dot,
            ':' => T.Colon, '=' => T.Assign,
            '+' => T.Plus, '-' => T.Minus, '*' => T.Star, '/' => T.Slash, '%' => T.Percent,
            '<' => T.Lt, '>' => T.Gt, '!' => T.Bang,
            _ => throw new VelberexError(line, $"I don't know what '{ch}' is. That wasn't on the syllabus."),
        };
        pos++;
        return new Token(t, ch.ToString(), line);
    }

    void SkipTrivia()
    {
        while (pos < src.Length)
        {
            // Newlines are checked before IsWhiteSpace so the line counter advances.
            if (Cur == '\n') { line++; pos++; continue; }
            if (char.IsWhiteSpace(Cur)) { pos++; continue; }
            // A comment stops at the newline without consuming it, so the next pass still counts
            // that line.
            if (Cur == '/' && Next == '/')
            {
                while (Cur != '\n' && Cur != '\0') pos++;
                continue;
            }
            break;
        }
    }

    /// <summary>
    /// Only these exact words become keyword tokens; any other name lexes as Ident.
    /// </summary>
    private static readonly Dictionary<string, T> Keywords = new()
    {
        ["Register"] = T.Register, ["Dismissed"] = T.Dismissed,
        ["Student"]  = T.Student,  ["Lesson"]    = T.Lesson,
        ["HandIn"]     = T.HandIn,    ["Detention"] = T.Detention,
        ["UntilTheBell"] = T.UntilTheBell, ["Homework"] = T.Homework,
        ["LeaveEarly"]   = T.LeaveEarly,   ["SkipThis"] = T.SkipThis,
        ["Form"]       = T.Form, ["Nobody"] = T.Nobody,
        ["Velberex"]      = T.Velberex,
        ["Correct"] = T.Correct, ["Wrong"] = T.Wrong,
    };
}
