/*
 * Turns the lexer's token list into a program tree by recursive descent, reporting any problem as
 * a VelberexError that carries a line number and stops the parse. One cursor, p, walks the shared
 * token list, and it moves only through Cur, Is, Advance, Match and Expect; it never moves
 * backwards, so decisions rest on the current token plus at most two tokens of lookahead.
 * ParseProgram checks the Register … Dismissed frame and sends each item to ParseForm, ParseLesson
 * or ParseStmt. Statements call down a precedence ladder that runs from ParseOr to ParsePrimary to
 * build their expressions.
 */
using System.Globalization;

namespace Lorlevio;

/// <summary>Builds the AST from the tokens. Anything it doesn't understand gets a Velberex-style message.</summary>
public class Parser
{
    private readonly List<Token> toks;
    /// <summary>
    /// Index of the next token not yet consumed. Every loop that reads until a closing token also
    /// checks for EOF, so an unclosed construct produces an error message.
    /// </summary>
    private int p;
    public Parser(List<Token> tokens) { toks = tokens; }

    private Token Cur => toks[p];
    private bool Is(T t) => Cur.Type == t;
    private Token Advance() => toks[p++];
    /// <summary>
    /// Consumes the token only when it matches, which makes it the tool for optional tokens such as
    /// separating commas and Detention.
    /// </summary>
    private bool Match(T t) { if (Is(t)) { p++; return true; } return false; }

    /// <summary>
    /// Returns the consumed token so callers can take its Text or Line in the same expression;
    /// 'what' is placed into the error message.
    /// </summary>
    private Token Expect(T t, string what)
    {
        if (!Is(t)) throw new VelberexError(Cur.Line, $"I expected {what} here. Did you even revise?");
        return Advance();
    }

    // ---------------- program ----------------

    public VelberexProgram ParseProgram()
    {
        // Register must be the very first token, before any Form, Lesson or statement.
        if (!Is(T.Register)) throw new VelberexError(Cur.Line, "You didn't 'Register' for class. Start your program with Register.");
        Advance();
        var forms = new List<FormDef>(); var lessons = new List<LessonDef>(); var stmts = new List<Stmt>();
        // Forms, lessons and statements may be mixed in any order. They are collected into three
        // separate lists, so the result does not record how definitions were placed among
        // statements.
        while (!Is(T.Dismissed))
        {
            if (Is(T.EOF)) throw new VelberexError(Cur.Line, "Class never ended. Finish your program with Dismissed.");
            if (Is(T.Form)) forms.Add(ParseForm());
            else if (Is(T.Lesson)) lessons.Add(ParseLesson());
            else stmts.Add(ParseStmt());
        }
        // Consumes Dismissed; only EOF may follow it, and any further token is an error.
        Advance();
        if (!Is(T.EOF)) throw new VelberexError(Cur.Line, "Class was dismissed. Why are you still talking?");
        return new VelberexProgram(forms, lessons, stmts);
    }

    private FormDef ParseForm()
    {
        // Called only when Cur is Form, so Advance consumes that keyword and keeps its line for
        // the definition.
        int line = Advance().Line;                                 // Form
        string name = Expect(T.Ident, "a name for the Form").Text;
        Expect(T.LBrace, "a '{'");
        var fields = new List<FieldDef>();
        while (!Is(T.RBrace))
        {
            if (Is(T.EOF)) throw new VelberexError(Cur.Line, "You forgot a closing '}' on your Form.");
            string fn = Expect(T.Ident, "a field name").Text;
            Expect(T.Colon, "a ':' after the field name (like  name: words)");
            fields.Add(new FieldDef(fn, ParseTypeSpec()));
            // The comma between fields is optional, so both 'a: number b: words' and a trailing
            // comma before '}' are accepted.
            Match(T.Comma);
        }
        Advance();
        return new FormDef(line, name, fields);
    }

    private TypeSpec ParseTypeSpec()
    {
        string basic = Expect(T.Ident, "a type such as number, decimal, words, truth, list of ..., or one of your Forms").Text;
        // Only list and dictionary nest. For example, 'list of list of number' recurses twice and
        // gives TypeSpec("list", TypeSpec("list", TypeSpec("number", null))).
        bool collection = basic is "list" or "dictionary";
        if (collection)
        {
            // 'of' is an ordinary identifier, not a keyword, so it is checked by its text.
            ExpectWord("of");
            return new TypeSpec(basic, ParseTypeSpec());
        }
        return new TypeSpec(basic, null);
    }

    private LessonDef ParseLesson()
    {
        int line = Advance().Line;                                 // Lesson
        string name = Expect(T.Ident, "a lesson name").Text;
        Expect(T.LParen, "a '('");
        var ps = new List<string>();
        // An empty '()' skips the loop. Otherwise names must be separated by commas, and '(a,)'
        // fails because a name is expected after the comma.
        if (!Is(T.RParen)) { do { ps.Add(Expect(T.Ident, "a parameter name").Text); } while (Match(T.Comma)); }
        Expect(T.RParen, "a ')'");
        return new LessonDef(line, name, ps, ParseBlock());
    }

    private List<Stmt> ParseBlock()
    {
        Expect(T.LBrace, "a '{'");
        var list = new List<Stmt>();
        while (!Is(T.RBrace))
        {
            if (Is(T.EOF)) throw new VelberexError(Cur.Line, "You forgot a closing '}'. Velberex is disappointed in you.");
            list.Add(ParseStmt());
        }
        Advance();
        return list;
    }

    // ---------------- statements ----------------

    private Stmt ParseStmt()
    {
        // The keyword token is kept before anything is consumed, so every node built here reports
        // the line of its opening keyword.
        Token t = Cur;
        switch (t.Type)
        {
            case T.Student:
                Advance(); string n = Expect(T.Ident, "a student name").Text;
                Expect(T.Assign, "an '='");
                return new Decl(t.Line, n, ParseExpr());

            case T.HandIn:
                Advance(); return new HandIn(t.Line, ParseExpr());

            case T.LeaveEarly:
                Advance(); return new LeaveLoop(t.Line);

            case T.SkipThis:
                Advance(); return new SkipLoop(t.Line);

            case T.Homework:
                Advance();
                Expect(T.LParen, "a '('");
                string v = Expect(T.Ident, "a name for the counter").Text;
                // 'in', 'from' and 'to' are plain identifiers, and the one token after the counter
                // name picks the loop kind. 'Homework(x in xs)' gives an EachLoop, while
                // 'Homework(i from 1 to 10)' gives a HomeworkLoop with start 1 and end 10.
                if (Is(T.Ident) && Cur.Text == "in")
                {
                    Advance();
                    Expr coll = ParseExpr();
                    Expect(T.RParen, "a ')'");
                    return new EachLoop(t.Line, v, coll, ParseBlock());
                }
                ExpectWord("from");
                Expr start = ParseExpr();
                ExpectWord("to");
                Expr end = ParseExpr();
                Expect(T.RParen, "a ')'");
                return new HomeworkLoop(t.Line, v, start, end, ParseBlock());

            case T.UntilTheBell:
                Advance();
                Expect(T.LParen, "a '('");
                Expr c = ParseExpr();
                Expect(T.RParen, "a ')'");
                return new While(t.Line, c, ParseBlock());

            case T.Velberex:
            {
                Advance();
                Expect(T.Dot, "a '.' after Velberex");
                string what = Expect(T.Ident, "something after 'Velberex.'").Text;
                // VelberexOutput sets Loud and Say does not; both parse the same way.
                if (what is "VelberexOutput" or "Say")
                {
                    Expect(T.LParen, "a '('");
                    Expr val = ParseExpr();
                    Expect(T.RParen, "a ')'");
                    // Loud is true only for VelberexOutput.
                    return new Output(t.Line, val, what == "VelberexOutput");
                }
                if (what is "Listen" or "ListenNumber")
                {
                    Expect(T.LParen, "a '('");
                    Expect(T.RParen, "a ')'");
                    // A Listen call written on its own line is wrapped in ExprStmt so it fits
                    // where a statement is expected.
                    return new ExprStmt(t.Line, new ListenExpr(t.Line, what == "ListenNumber"));
                }
                if (what == "Checks")
                {
                    Expect(T.LParen, "a '('");
                    Expr cond = ParseExpr();
                    Expect(T.RParen, "a ')'");
                    var then = ParseBlock();
                    List<Stmt>? elseB = null;
                    // Three tokens of lookahead tell 'Detention Velberex.Checks(...)' apart from a
                    // plain block. The recursive ParseStmt returns an If, so an else-if chain is
                    // built as nested If nodes, each sitting alone in the else list of the one
                    // before it.
                    if (Match(T.Detention))
                    {
                        // detention can be a block OR another Velberex.Checks(...)
                        if (Is(T.Velberex) && toks[p + 1].Type == T.Dot && toks[p + 2].Text == "Checks")
                            elseB = new List<Stmt> { ParseStmt() };
                        else
                            elseB = ParseBlock();
                    }
                    return new If(t.Line, cond, then, elseB);
                }
                // Argument lists are parsed generically by ParseArgs; the number of arguments is
                // not checked here.
                if (WordTools.Contains(what))
                {
                    var args = ParseArgs();
                    return new ExprStmt(t.Line, new BuiltinCall(t.Line, what, args));
                }
                // Velberex.X forms not listed above, including any name missing from WordTools, end
                // here.
                throw new VelberexError(t.Line, $"Velberex can't do '{what}'. Check the spelling: VelberexOutput, Say, Checks, Listen, ListenNumber and the word tools are all he knows.");
            }

            case T.Ident:
            {
                // assignment (name = ...) or an expression statement (e.g. Velberex.Upper(x))
                if (toks[p + 1].Type == T.Assign)
                {
                    // Fast path for 'name = expr': the name and '=' are consumed and the right
                    // side becomes a plain Assignment.
                    Advance(); Advance();
                    return new Assignment(t.Line, t.Text, ParseExpr());
                }
                // Any other statement that starts with an identifier is parsed as a full
                // expression first, and only then checked for '='. For example, 'grid[0][1] = 5'
                // gives lhs IndexExpr(IndexExpr(grid, 0), 1), which becomes IndexAssign(target
                // grid[0], index 1, value 5).
                Expr lhs = ParseExpr();
                if (Is(T.Assign))
                {
                    Advance();
                    if (lhs is IndexExpr ix) return new IndexAssign(t.Line, ix.Target, ix.Index, ParseExpr());
                    if (lhs is FieldExpr fx) return new FieldAssign(t.Line, fx.Target, fx.Name, ParseExpr());
                    // Any other left side, such as a call 'f(x) = 1' or 'a + b = 1', ends here.
                    throw new VelberexError(t.Line, "You can only change a student, a list item, a dictionary entry or a field with '='.");
                }
                return new ExprStmt(t.Line, lhs);
            }

            default:
                throw new VelberexError(t.Line, $"'{t.Text}' doesn't belong here. See me after class.");
        }
    }

    /// <summary>
    /// Requires the parentheses even when empty, so 'Velberex.Pi()' is needed, not a bare
    /// 'Velberex.Pi'.
    /// </summary>
    private List<Expr> ParseArgs()
    {
        Expect(T.LParen, "a '('");
        var e = new List<Expr>();
        if (!Is(T.RParen)) { do { e.Add(ParseExpr()); } while (Match(T.Comma)); }
        Expect(T.RParen, "a ')'");
        return e;
    }

    private void ExpectWord(string w)
    {
        if (!Is(T.Ident) || Cur.Text != w)
            throw new VelberexError(Cur.Line, $"I expected '{w}' here. Homework looks like: Homework(i from 1 to 10) {{ ... }} or Homework(item in list) {{ ... }}");
        Advance();
    }

    // ---------------- expressions ----------------

    private Expr ParseExpr() => ParseOr();

    /// <summary>
    /// The precedence ladder runs from loosest to tightest: ||, &amp;&amp;, == and !=, the
    /// comparisons, + and -, * / and %, unary, postfix, primary. Each binary level loops, which
    /// makes it left-associative: '1 - 2 - 3' becomes Binary("-", Binary("-", 1, 2), 3).
    /// </summary>
    private Expr ParseOr()
    {
        Expr l = ParseAnd();
        while (Is(T.OrOr)) { Token op = Advance(); l = new Binary(op.Line, "||", l, ParseAnd()); }
        return l;
    }

    private Expr ParseAnd()
    {
        Expr l = ParseEquality();
        while (Is(T.AndAnd)) { Token op = Advance(); l = new Binary(op.Line, "&&", l, ParseEquality()); }
        return l;
    }

    private Expr ParseEquality()
    {
        Expr l = ParseComparison();
        // The operator text is taken straight from the token, so the node stores exactly the
        // symbol the lexer produced.
        while (Is(T.EqEq) || Is(T.NotEq)) { Token op = Advance(); l = new Binary(op.Line, op.Text, l, ParseComparison()); }
        return l;
    }

    private Expr ParseComparison()
    {
        Expr l = ParseTerm();
        // Comparisons also chain left to right: 'a < b < c' parses as '(a < b) < c'.
        while (Is(T.Lt) || Is(T.Gt) || Is(T.Le) || Is(T.Ge)) { Token op = Advance(); l = new Binary(op.Line, op.Text, l, ParseTerm()); }
        return l;
    }

    private Expr ParseTerm()
    {
        Expr l = ParseFactor();
        while (Is(T.Plus) || Is(T.Minus)) { Token op = Advance(); l = new Binary(op.Line, op.Text, l, ParseFactor()); }
        return l;
    }

    private Expr ParseFactor()
    {
        Expr l = ParseUnary();
        while (Is(T.Star) || Is(T.Slash) || Is(T.Percent)) { Token op = Advance(); l = new Binary(op.Line, op.Text, l, ParseUnary()); }
        return l;
    }

    private Expr ParseUnary()
    {
        // Prefix operators recurse, so '--x' becomes Unary("-", Unary("-", x)). Postfix access
        // binds tighter, so '-a[0]' negates IndexExpr(a, 0).
        if (Is(T.Minus) || Is(T.Bang))
        {
            Token op = Advance();
            return new Unary(op.Line, op.Text, ParseUnary());
        }
        // [index] and .field, chainable: grid[0][1], point.x, john.marks[2].x
        Expr e = ParsePrimary();
        while (true)
        {
            if (Is(T.LBracket))
            {
                int line = Advance().Line;
                Expr idx = ParseExpr();
                Expect(T.RBracket, "a ']'");
                e = new IndexExpr(line, e, idx);
            }
            else if (Is(T.Dot) && toks[p + 1].Type == T.Ident)
            {
                int line = Advance().Line;
                string name = Advance().Text;
                e = new FieldExpr(line, e, name);
            }
            else break;
        }
        return e;
    }

    private Expr ParsePrimary()
    {
        // The first token is consumed before the switch, so every case reads what comes after it,
        // and the default error names the token that was consumed.
        Token t = Advance();
        switch (t.Type)
        {
            case T.Num:
                // The digits must fit in a long. A minus sign is not part of the literal; it
                // reaches here through ParseUnary as a separate Unary node.
                if (!long.TryParse(t.Text, out long n)) throw new VelberexError(t.Line, "That number is far too big. Nobody has that much homework.");
                return new NumLit(t.Line, n);

            case T.Dec:
                // InvariantCulture makes '.' the decimal separator whatever the machine's locale.
                return new DecLit(t.Line, double.Parse(t.Text, CultureInfo.InvariantCulture));

            case T.Str:
                return new StrLit(t.Line, t.Text);

            case T.LBracket:
            {
                var items = new List<Expr>();
                // Same comma-separated shape as arguments, so '[]' is an empty list and '[1,]' is
                // an error.
                if (!Is(T.RBracket)) { do { items.Add(ParseExpr()); } while (Match(T.Comma)); }
                Expect(T.RBracket, "a ']'");
                return new ListLit(t.Line, items);
            }

            // a dictionary: { key: value, ... } (an empty one is just {})
            case T.LBrace:
            {
                // '{' means a dictionary only in value position. A statement that begins with '{'
                // is rejected by ParseStmt, and blocks are read only through ParseBlock.
                var kvs = new List<(Expr, Expr)>();
                if (!Is(T.RBrace))
                {
                    do
                    {
                        Expr k = ParseExpr();
                        // Keys are full expressions, so '{1: "a", name: 2}' takes the variable
                        // name as a key, not the text.
                        Expect(T.Colon, "a ':' between the key and its value");
                        Expr vv = ParseExpr();
                        kvs.Add((k, vv));
                    } while (Match(T.Comma));
                }
                Expect(T.RBrace, "a '}'");
                return new DictLit(t.Line, kvs);
            }

            case T.Correct: return new BoolLit(t.Line, true);
            case T.Wrong: return new BoolLit(t.Line, false);
            case T.Nobody: return new NobodyLit(t.Line);

            case T.Ident:
                // An identifier directly followed by '(' is a call by name; otherwise it is a
                // variable reference.
                if (Match(T.LParen))
                {
                    var args = new List<Expr>();
                    if (!Is(T.RParen)) { do { args.Add(ParseExpr()); } while (Match(T.Comma)); }
                    Expect(T.RParen, "a ')'");
                    return new Call(t.Line, t.Text, args);
                }
                return new VarRef(t.Line, t.Text);

            // Parentheses only group and produce no node of their own.
            case T.LParen:
                Expr inner = ParseExpr();
                Expect(T.RParen, "a ')'");
                return inner;

            case T.Velberex:
            {
                Expect(T.Dot, "a '.' after Velberex");
                string what = Expect(T.Ident, "something after 'Velberex.'").Text;
                // In expression position, Listen yields a value. VelberexOutput, Say and Checks are
                // rejected because they give back nothing.
                if (what is "Listen" or "ListenNumber")
                {
                    Expect(T.LParen, "a '('");
                    Expect(T.RParen, "a ')'");
                    return new ListenExpr(t.Line, what == "ListenNumber");
                }
                // The same WordTools set as in statement position, so any word tool can be used
                // either as a value or as a statement.
                if (WordTools.Contains(what)) return new BuiltinCall(t.Line, what, ParseArgs());
                throw new VelberexError(t.Line, $"Velberex.{what} doesn't give back a value. Only Listen, ListenNumber and the word tools (Length, Upper, Lower, Trim, Contains, Find, Part, ToNumber, IsNumber) do.");
            }

            default:
                throw new VelberexError(t.Line, $"I expected a value but got '{t.Text}'. Try again.");
        }
    }

    /// <summary>
    /// The shared whitelist for Velberex.X calls, in both statement and expression position. Argument
    /// counts are not checked here.
    /// </summary>
    private static readonly HashSet<string> WordTools = new()
    {
        "Length", "Upper", "Lower", "Trim", "Contains", "Find", "Part", "ToNumber", "IsNumber", // words
        "Join", "Split", "ToDecimal", "IsDecimal",                                              // words / numbers
        "Root", "Power", "Absolute", "Floor", "Ceil", "Round", "Fixed", "Pi",                   // the maths lessons
        "ListenDecimal", "Random", "Pick", "Choose", "Shuffle",                                 // input and luck
        "Add", "RemoveAt", "Pop", "Sort", "SortBy", "Reverse", "Sum", "Max", "Min",             // list building
        "Has", "GetOr", "Remove", "Keys", "Values",                                             // the dictionary
        "Copy", "Same",                                                                         // copying and checking
    };
}
