using System.Linq;

namespace Lorlevio;

/// <summary>
/// Instantiating Lessons once per shape of answer, and the run-time helpers
/// they all share.
///
/// A Lesson is a template: each shape of answers it is called with gets its
/// own copy of the code, written just for those answers. Lists,
/// dictionaries, Forms and words get their own routines too, made the first
/// time they are needed.
/// </summary>
public class CodeGen
{
    Asm a = new();
    readonly RuntimeLabels rt = new();
    readonly TypeTable types = new();

    readonly Dictionary<string, LessonDef> defs = new();
    readonly Dictionary<string, FormInfo> forms = new();
    readonly Dictionary<string, Instance> instances = new();          // Lesson(answers)
    readonly Dictionary<int, Label> strRoutines = new();              // ToWords for one shape
    readonly Dictionary<int, Label> eqRoutines = new();               // == for one shape
    readonly Dictionary<FormInfo, Label> newRoutines = new();         // making one of a Form
    readonly Dictionary<(FormInfo, string), Label> fieldCompares = new();

    List<Dictionary<string, Var>> scopes = new();
    readonly Stack<(Label cont, Label brk)> loops = new();   // SkipThis -> cont, LeaveEarly -> brk

    Instance? cur;
    bool speculating;
    bool unknownHit;
    Instance? specTarget;
    Ty? specFound;
    bool specAnyHandIn;
    bool specSkipped;
    int slots;
    bool inLesson;

    /// <summary>The routine a Lesson belongs to: how its answers are read, and what it hands back.</summary>
    sealed class Instance
    {
        public Label L = new();
        public Ty? Ret;                // what it HandIns, found the first time it runs
        public bool InProgress;        // between the label and the leave
    }

    sealed class Var { public Ty Ty; public int Off; }   // Off is negative, from rbp

    Ty ListOf(Ty e) => types.ListOf(e);
    Ty DictOf(Ty e) => types.DictOf(e);

    // -------- what a shape of answer looks like, when a mistake is explained ---

    static string Name(Ty t) => t.Kind switch
    {
        K.Int => "a number", K.Dec => "a decimal", K.Str => "words", K.Bool => "Correct/Wrong",
        K.List => $"a list of {Plural(t.Elem!)}",
        K.Dict => $"a dictionary of {Plural(t.Elem!)}",
        K.Rec => $"a {t.Form!.Name}", K.EmptyList => "an empty list",
        K.EmptyDict => "an empty dictionary", K.Nobody => "Nobody", _ => "nothing",
    };

    static string Plural(Ty t) => t.Kind switch
    {
        K.Int => "numbers", K.Dec => "decimals", K.Str => "words", K.Bool => "Correct/Wrong",
        K.List => $"lists of {Plural(t.Elem!)}",
        K.Dict => $"dictionaries of {Plural(t.Elem!)}",
        K.Rec => t.Form!.Name + "s", _ => "things",
    };

    /// <summary>
    /// Whether a kind of thing can be where it sits. A decimal space takes a
    /// whole number (it is worked out in decimals, the way a calculator does);
    /// Nobody fits where a Form could be.
    /// </summary>
    static bool Fits(Ty slot, Ty value, out bool toDec)
    {
        toDec = false;
        if (ReferenceEquals(slot, value)) return true;
        if (slot.Kind == K.Dec && value.Kind == K.Int) { toDec = true; return true; }
        if (slot.Kind == K.List && value.Kind == K.EmptyList) return true;
        if (slot.Kind == K.Dict && value.Kind == K.EmptyDict) return true;
        if (slot.Kind == K.Rec && value.Kind == K.Nobody) return true;
        return false;
    }

    /// <summary>The smallest kind of thing both can turn out to be, or null.</summary>
    static Ty? Unify(Ty x, Ty y)
    {
        if (ReferenceEquals(x, y)) return x;
        if (x.Kind == K.EmptyList && y.Kind == K.List) return y;
        if (y.Kind == K.EmptyList && x.Kind == K.List) return x;
        if (x.Kind == K.EmptyDict && y.Kind == K.Dict) return y;
        if (y.Kind == K.EmptyDict && x.Kind == K.Dict) return x;
        if (x.Kind == K.Nobody && y.Kind == K.Rec) return y;
        if (y.Kind == K.Nobody && x.Kind == K.Rec) return x;
        return null;
    }

    /// <summary>[] or {} or Nobody can never know what they are; the first thing put in them does.</summary>
    static void Learn(Var v, Ty t)
    {
        if ((v.Ty.Kind == K.EmptyList && t.Kind == K.List)
         || (v.Ty.Kind == K.EmptyDict && t.Kind == K.Dict)
         || (v.Ty.Kind == K.Nobody && t.Kind == K.Rec))
            v.Ty = t;
    }

    void ToDec(Reg r = Reg.RAX) { a.Cvtsi2sd(Xmm.XMM0, r); a.MovqFromXmm(r, Xmm.XMM0); }

    Ty KnownList(Ty t, int line)
    {
        if (t.Kind == K.EmptyList)
            throw new VelberexError(line,
                "I don't know what's in that list yet. Add something to it first, or start it with a value like [0].");
        if (t.Kind != K.List)
            throw new VelberexError(line, $"That needs a list, but you gave {Name(t)}.");
        return t;
    }

    Ty KnownDict(Ty t, int line)
    {
        if (t.Kind == K.EmptyDict)
            throw new VelberexError(line,
                "I don't know what's in that dictionary yet. Put an entry in it first, like d[\"a\"] = 1.");
        if (t.Kind != K.Dict)
            throw new VelberexError(line, $"That needs a dictionary, but you gave {Name(t)}.");
        return t;
    }

    // -------- the whole program ---------------------------------------------

    public (Asm asm, int entry) Generate(VelberexProgram prog, bool windows, bool pause = false)
    {
        var reserved = new[] { "number", "decimal", "words", "truth", "list", "dictionary", "of" };
        foreach (var f in prog.Forms)
        {
            if (forms.ContainsKey(f.Name))
                throw new VelberexError(f.Line, $"You already made a Form called '{f.Name}'.");
            if (Array.IndexOf(reserved, f.Name) >= 0)
                throw new VelberexError(f.Line, $"'{f.Name}' is a type word. Give your Form a different name.");
            if (f.Fields.Count == 0)
                throw new VelberexError(f.Line, $"Form '{f.Name}' has no fields. A Form needs at least one, like  name: words");
            var fi = new FormInfo { Name = f.Name, Line = f.Line };
            fi.Type = types.RecOf(fi);
            forms[f.Name] = fi;
        }
        foreach (var f in prog.Forms)
        {
            var info = forms[f.Name];
            foreach (var fd in f.Fields)
            {
                if (info.Fields.Any(x => x.Name == fd.Name))
                    throw new VelberexError(f.Line, $"Form '{f.Name}' has two fields called '{fd.Name}'.");
                info.Fields.Add(new FieldInfo { Name = fd.Name,
                                                Ty = ResolveType(fd.Type, f.Line),
                                                Offset = 8 * info.Fields.Count });
            }
        }
        foreach (var d in prog.Lessons)
        {
            if (forms.ContainsKey(d.Name))
                throw new VelberexError(d.Line, $"'{d.Name}' is already the name of a Form. Pick another name for the lesson.");
            if (!defs.TryAdd(d.Name, d))
                throw new VelberexError(d.Line, $"You already taught a lesson called '{d.Name}'. Pay attention.");
        }

        Runtime.Emit(a, rt, windows, pause);
        inLesson = false;
        loops.Clear(); slots = 0;
        scopes = new() { new() };
        int entry = a.Pos;
        a.Mov(Reg.RBP, Reg.RSP);
        int frame = a.SubRspPatchable();
        foreach (var s in prog.Main) GenStmt(s);
        if (pause) a.Call(rt.Pause);
        a.Xor(Reg.RDI, Reg.RDI);
        a.Call(rt.OsExit);
        // The same rounding as in a lesson's frame: 5 slots gives 40, which rounds up to 48.
        a.PatchI32(frame, (slots * 8 + 15) & -16);
        return (a, entry);
    }

    Ty ResolveType(TypeSpec ts, int line) => ts.Name switch
    {
        "number" => Ty.Int, "decimal" => Ty.Dec, "words" => Ty.Str, "truth" => Ty.Bool,
        "list" => ListOf(ResolveType(ts.Elem!, line)),
        "dictionary" => DictOf(ResolveType(ts.Elem!, line)),
        _ when forms.TryGetValue(ts.Name, out var f) => f.Type,
        _ => throw new VelberexError(line,
             $"I don't know a type called '{ts.Name}'. Use number, decimal, words, truth, list of ..., dictionary of ..., or one of your Forms."),
    };

    Var? Lookup(string name)
    {
        for (int i = scopes.Count - 1; i >= 0; i--)
            if (scopes[i].TryGetValue(name, out var v)) return v;
        return null;
    }

    void Block(List<Stmt> body)
    {
        scopes.Add(new());
        foreach (var s in body) GenStmt(s);
        scopes.RemoveAt(scopes.Count - 1);
    }

    void GenStmt(Stmt s)
    {
        // While working out what a lesson hands back, a line that cannot be
        // checked yet is skipped instead of stopping everything, and the
        // scopes and loops it opened are put back.
        if (!speculating) { GenStmtCore(s); return; }

        var scope = scopes.Count;
        var loop = loops.Count;
        // The depth of scopes and loops is noted before the statement runs, so a statement that
        // throws partway through can be cut back to that depth and the next statement is not left
        // inside its half-open block.
        try { GenStmtCore(s); }
        catch (VelberexError)
        {
            specSkipped = true;
            while (scopes.Count > scope) scopes.RemoveAt(scopes.Count - 1);
            while (loops.Count > loop) loops.Pop();
        }
    }

    void GenStmtCore(Stmt s)
    {
        switch (s)
        {
            case Decl d:
            {
                var t = GenExpr(d.Init);                          // an empty [] or Nobody names no kind: the value tells it
                if (scopes[^1].ContainsKey(d.Name))
                    throw new VelberexError(d.Line, $"There is already a student called '{d.Name}' in this row.");
                int off = -8 * ++slots;
                scopes[^1][d.Name] = new Var { Ty = t, Off = off };
                a.StoreRbp(off, Reg.RAX);
                break;
            }

            case Assignment asg:
            {
                var v = Lookup(asg.Name)
                    ?? throw new VelberexError(asg.Line, $"Who is '{asg.Name}'? That student isn't in my class. (Use Student {asg.Name} = ... first.)");
                var t = GenExpr(asg.Value);
                Learn(v, t);
                if (!Fits(v.Ty, t, out bool toDec))
                    throw new VelberexError(asg.Line, $"'{asg.Name}' holds {Name(v.Ty)}, but you gave it {Name(t)}. Wrong answer.");
                if (toDec) ToDec();
                a.StoreRbp(v.Off, Reg.RAX);
                break;
            }

            case IndexAssign ia:
            {
                var target = GenExpr(ia.Target);
                if (target.Kind == K.Str)
                    throw new VelberexError(ia.Line, "You can't change one letter of some words. Build new words instead.");
                // A dictionary out of {} has no kind until it is given one. The
                // first entry gives it one and writes it back into its word.
                if (target.Kind == K.EmptyDict && ia.Target is VarRef evr)
                {
                    a.Push(Reg.RAX);
                    var fk = GenExpr(ia.Index);
                    if (fk.Kind != K.Str)
                        throw new VelberexError(ia.Line, "A dictionary key must be words, but you gave " + Name(fk) + ".");
                    a.Push(Reg.RAX);
                    var fv = GenExpr(ia.Value);
                    if (fv.IsUnsure)
                        throw new VelberexError(ia.Line, "I can't tell what kind of thing that is. Give the dictionary a real value to learn from.");
                    // The variable is looked up again, after the key and value have been
                    // generated, because that generation may already have taught it a kind. In
                    // that case the value must fit the kind it learned, rather than replace it.
                    var ev = Lookup(evr.Name)!;
                    if (ev.Ty.Kind == K.Dict)
                    {
                        if (!Fits(ev.Ty.Elem!, fv, out bool toDec2))
                            throw new VelberexError(ia.Line, $"That dictionary holds {Plural(ev.Ty.Elem!)} (you used it that way earlier), but you gave it {Name(fv)}.");
                        if (toDec2) ToDec();
                    }
                    else ev.Ty = DictOf(fv);
                    // DictSet takes the dictionary in rax, the key in rcx and the value in rdx.
                    // The pops come off in the reverse of the push order.
                    a.Mov(Reg.RDX, Reg.RAX);
                    a.Pop(Reg.RCX);
                    a.Pop(Reg.RAX);
                    a.Call(rt.DictSet);
                    break;
                }
                if (target.Kind == K.Dict)
                {
                    a.Push(Reg.RAX);
                    var fk = GenExpr(ia.Index);
                    if (fk.Kind != K.Str)
                        throw new VelberexError(ia.Line, "A dictionary key must be words, but you gave " + Name(fk) + ".");
                    a.Push(Reg.RAX);
                    var fv = GenExpr(ia.Value);
                    if (!Fits(target.Elem!, fv, out bool toDec))
                        throw new VelberexError(ia.Line, $"That dictionary holds {Plural(target.Elem!)}, but you gave it {Name(fv)}.");
                    if (toDec) ToDec();
                    a.Mov(Reg.RDX, Reg.RAX);
                    a.Pop(Reg.RCX);
                    a.Pop(Reg.RAX);
                    a.Call(rt.DictSet);
                    break;
                }
                KnownList(target, ia.Line);
                a.Push(Reg.RAX);
                var t = GenExpr(ia.Index);
                if (t.Kind != K.Int) throw new VelberexError(ia.Line, "A list position must be a number, but you gave " + Name(t) + ".");
                a.Push(Reg.RAX);
                var v = GenExpr(ia.Value);
                if (!Fits(target.Elem!, v, out bool toDec3))
                    throw new VelberexError(ia.Line, $"That list holds {Plural(target.Elem!)}, but you gave it {Name(v)}.");
                if (toDec3) ToDec();
                a.Mov(Reg.RDX, Reg.RAX);
                a.Pop(Reg.RCX);              // index
                a.Pop(Reg.RAX);              // list
                a.Call(rt.ListSet);
                break;
            }

            case FieldAssign fa:
            {
                var target = GenExpr(fa.Target);
                var fld = FieldOf(target, fa.Name, fa.Line);
                a.Push(Reg.RAX);
                var t = GenExpr(fa.Value);
                if (!Fits(fld.Ty, t, out bool toDec))
                    throw new VelberexError(fa.Line, $"'{fa.Name}' holds {Name(fld.Ty)}, but you gave it {Name(t)}.");
                if (toDec) ToDec();
                a.Mov(Reg.RCX, Reg.RAX);     // value
                a.Pop(Reg.RAX);              // the form
                NullCheck();
                a.Store(Reg.RAX, fld.Offset, Reg.RCX);
                break;
            }

            case Output o:
            {
                var t = GenExpr(o.Value);
                // Lists, dictionaries, Forms and Nobody are printed through their words, by the
                // string printer.
                if (t.Kind is >= K.List and <= K.Nobody) { ToWords(t, o.Line); t = Ty.Str; }
                a.Call(t.Kind switch
                {
                    K.Int => o.Newline ? rt.PrintInt : rt.SayInt,
                    K.Dec => o.Newline ? rt.PrintDec : rt.SayDec,
                    K.Str => o.Newline ? rt.PrintStr : rt.SayStr,
                    _ => o.Newline ? rt.PrintBool : rt.SayBool,
                });
                break;
            }

            case If iff:
            {
                var t = GenExpr(iff.Cond);
                if (t.Kind != K.Bool) throw new VelberexError(iff.Line, "Velberex.Checks needs Correct or Wrong, but you gave it " + Name(t) + ".");
                var elseL = new Label(); var end = new Label();
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, elseL);
                Block(iff.Then);
                a.Jmp(end);
                a.Bind(elseL);
                if (iff.Else != null) Block(iff.Else);
                a.Bind(end);
                break;
            }

            case While w:
            {
                var top = new Label(); var brk = new Label();
                a.Bind(top);
                var t = GenExpr(w.Cond);
                if (t.Kind != K.Bool) throw new VelberexError(w.Line, "UntilTheBell needs Correct or Wrong, but you gave it " + Name(t) + ".");
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, brk);
                loops.Push((top, brk));
                Block(w.Body);
                loops.Pop();
                a.Jmp(top);
                a.Bind(brk);
                break;
            }

            case HomeworkLoop hw:
            {
                var from = GenExpr(hw.From);
                if (from.Kind != K.Int) throw new VelberexError(hw.Line, "Homework counts with whole numbers, but 'from' is " + Name(from) + ".");
                int fo = -8 * ++slots;
                a.StoreRbp(fo, Reg.RAX);
                var to = GenExpr(hw.To);
                if (to.Kind != K.Int) throw new VelberexError(hw.Line, "Homework counts with whole numbers, but 'to' is " + Name(to) + ".");
                int bo = -8 * ++slots;
                a.StoreRbp(bo, Reg.RAX);
                scopes.Add(new() { [hw.Var] = new Var { Ty = Ty.Int, Off = fo } });
                var top = new Label(); var cont = new Label(); var brk = new Label();
                a.Bind(top);
                a.LoadRbp(Reg.RAX, fo); a.LoadRbp(Reg.RCX, bo);
                // The bound is inclusive and the comparison is signed. If from is already greater
                // than to, the body never runs.
                a.Cmp(Reg.RAX, Reg.RCX); a.Jcc(Cc.G, brk);
                loops.Push((cont, brk));
                Block(hw.Body);
                loops.Pop();
                // SkipThis has to reach the +1. If it jumped to the test, the counter would never
                // move and the loop would never end.
                a.Bind(cont);              // SkipThis goes to the +1, not to the test
                a.LoadRbp(Reg.RAX, fo); a.AddImm(Reg.RAX, 1); a.StoreRbp(fo, Reg.RAX);
                a.Jmp(top);
                a.Bind(brk);
                scopes.RemoveAt(scopes.Count - 1);
                break;
            }

            case EachLoop ew:
            {
                var src = GenExpr(ew.List);
                Ty elem;
                Label get;
                switch (src.Kind)
                {
                    case K.Str:  elem = Ty.Str;  get = rt.StrIndex; break;
                    case K.List: elem = src.Elem!; get = rt.ListGet; break;
                    // Looping over a dictionary goes through a list of its keys, made once before
                    // the loop starts.
                    case K.Dict: a.Call(rt.DictKeys); elem = Ty.Str; get = rt.ListGet; break;
                    case K.EmptyList or K.EmptyDict:
                        // Empty either way, so there is no work to do and no kind to name it.
                        if (src.Kind == K.EmptyDict) KnownDict(src, ew.Line);
                        KnownList(Ty.EmptyList, ew.Line); return;   // throws with the right words
                    default:
                        throw new VelberexError(ew.Line, "You can't loop over " + Name(src) + ". Use a list, a dictionary or some words.");
                }
                // Three hidden slots hold the source, the index and the current item. The index
                // counts from zero and is compared unsigned against the count kept at [source+0].
                int lo = -8 * ++slots, io = -8 * ++slots, vo = -8 * ++slots;
                a.StoreRbp(lo, Reg.RAX);
                a.Xor(Reg.RAX, Reg.RAX); a.StoreRbp(io, Reg.RAX);
                scopes.Add(new() { [ew.Var] = new Var { Ty = elem, Off = vo } });
                var top = new Label(); var cont = new Label(); var brk = new Label();
                a.Bind(top);
                a.LoadRbp(Reg.RAX, lo); a.Load(Reg.RDX, Reg.RAX, 0);
                // The getter is called with the container in rax and the index in rcx.
                a.LoadRbp(Reg.RCX, io);
                a.Cmp(Reg.RCX, Reg.RDX); a.Jcc(Cc.AE, brk);
                a.Call(get);
                a.StoreRbp(vo, Reg.RAX);
                loops.Push((cont, brk));
                Block(ew.Body);
                loops.Pop();
                a.Bind(cont);
                a.LoadRbp(Reg.RAX, io); a.AddImm(Reg.RAX, 1); a.StoreRbp(io, Reg.RAX);
                a.Jmp(top);
                a.Bind(brk);
                scopes.RemoveAt(scopes.Count - 1);
                break;
            }

            case LeaveLoop lb:
                if (loops.Count == 0) throw new VelberexError(lb.Line, "You can't LeaveEarly when you're not in a loop. There's nothing to leave.");
                a.Jmp(loops.Peek().brk);
                break;

            case SkipLoop sl:
                if (loops.Count == 0) throw new VelberexError(sl.Line, "You can't SkipThis when you're not in a loop. There's nothing to skip.");
                a.Jmp(loops.Peek().cont);
                break;

            case HandIn h:
            {
                if (!inLesson || cur == null)
                    throw new VelberexError(h.Line, "You can only HandIn inside a Lesson.");
                // unknownHit is saved and cleared so this HandIn's value alone decides whether it
                // depended on a recursive call. Afterwards the outer flag is put back, with this
                // result added to it.
                bool before = unknownHit; unknownHit = false;
                var t = GenExpr(h.Value);
                bool bad = unknownHit; unknownHit = before || bad;
                if (t.Kind is K.EmptyList or K.EmptyDict)
                    throw new VelberexError(h.Line, "You can't HandIn an empty list or dictionary that has no type yet. Add something to it first.");
                // Only the HandIns of the lesson being worked out count. A HandIn in some other
                // lesson written along the way does not.
                if (speculating && ReferenceEquals(cur, specTarget))
                {
                    specAnyHandIn = true;
                    // Only the first HandIn that does not depend on itself sets the kind. Later
                    // ones only unify against cur.Ret.
                    if (!bad && specFound == null) specFound = t;
                }
                if (cur.Ret == null) cur.Ret = t;
                else
                {
                    var u = Unify(cur.Ret, t)
                        ?? throw new VelberexError(h.Line, $"This lesson hands back {Name(cur.Ret)} in one place but {Name(t)} here. Pick one. (For decimals write 0.0, not 0.)");
                    cur.Ret = u;
                }
                a.Leave();
                a.Ret();
                break;
            }

            case ExprStmt e:
            {
                // Only calls and input reads may stand alone as a statement. Anything else is a
                // value that nobody uses.
                bool ok = e.Value is Call or ListenExpr
                       || e.Value is BuiltinCall bc && bc.Name is
                          "Add" or "Pop" or "RemoveAt" or "Sort" or "SortBy" or "Remove" or "Reverse" or "Shuffle"
                          or "ListenDecimal";           // read for its side effect: it waits on the keyboard
                if (!ok)
                    throw new VelberexError(e.Line, "That line does nothing. Stop wasting my time.");
                GenExprRaw(e.Value);
                break;
            }
        }
    }

    /// <summary>An expression, that has to be worth something.</summary>
    Ty GenExpr(Expr e)
    {
        var t = GenExprRaw(e);
        if (t.Kind == K.Nothing)
            throw new VelberexError(e.Line, "That doesn't give back a value, so you can't use it here.");
        return t;
    }

    Ty GenExprRaw(Expr e)
    {
        switch (e)
        {
            case NumLit n: a.MovImm(Reg.RAX, n.Value); return Ty.Int;
            case DecLit d: a.MovImm(Reg.RAX, BitConverter.DoubleToInt64Bits(d.Value)); return Ty.Dec;
            case StrLit s: a.LeaData(Reg.RAX, a.Str(Unescape(s.Raw, s.Line))); return Ty.Str;
            case BoolLit b: a.MovImm(Reg.RAX, b.Value ? 1 : 0); return Ty.Bool;
            case NobodyLit:
                a.Xor(Reg.RAX, Reg.RAX);      // nothing at all --> Nobody, which is zero
                return Ty.Nobody;
            case VarRef v:
            {
                var x = Lookup(v.Name)
                    ?? throw new VelberexError(v.Line, "Who is '" + v.Name + "'? That student isn't in my class.");
                a.LoadRbp(Reg.RAX, x.Off);    // a Form is a pointer, a string is a pointer
                return x.Ty;
            }
            case ListLit ll:
                return GenListLit(ll);
            case DictLit dl:
                return GenDictLit(dl);
            case IndexExpr idx:
            {
                var t = GenExpr(idx.Target);
                if (t.Kind is not (K.Str or K.List or K.Dict))
                {
                    // An empty list or dictionary gets the message that says
                    // what to do about it.
                    if (t.Kind == K.EmptyList) KnownList(t, idx.Line);
                    if (t.Kind == K.EmptyDict) KnownDict(t, idx.Line);
                    throw new VelberexError(idx.Line, "You can't use [ ] on " + Name(t) + ". It works on lists, dictionaries and words.");
                }
                a.Push(Reg.RAX);
                var i = GenExpr(idx.Index);
                if (t.Kind == K.Dict)
                {
                    if (i.Kind != K.Str) throw new VelberexError(idx.Line, "A dictionary key must be words, but you gave " + Name(i) + ".");
                    a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                    a.Call(rt.DictGet);
                    return t.Elem!;
                }
                if (i.Kind != K.Int) throw new VelberexError(idx.Line, "A position must be a number, but you gave " + Name(i) + ".");
                a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                a.Call(t.Kind == K.Str ? rt.StrIndex : rt.ListGet);
                return t.Kind == K.Str ? Ty.Str : t.Elem!;
            }
            case FieldExpr fe:
            {
                var t = GenExpr(fe.Target);
                var fld = FieldOf(t, fe.Name, fe.Line);
                NullCheck();
                a.Load(Reg.RAX, Reg.RAX, fld.Offset);
                return fld.Ty;
            }
            case Unary u:
            {
                var t = GenExpr(u.Operand);
                if (u.Op == "-")
                {
                    // Flipping bit 63 negates a double. It also turns 0.0 into -0.0 and leaves NaN
                    // as NaN.
                    if (t.Kind == K.Dec) { a.Btc(Reg.RAX, 63); return Ty.Dec; }
                    if (t.Kind != K.Int) throw new VelberexError(u.Line, "You can only put a minus on a number.");
                    a.Neg(Reg.RAX);
                    return Ty.Int;
                }
                if (t.Kind != K.Bool) throw new VelberexError(u.Line, "'!' only works on Correct or Wrong.");
                // A truth value is always 0 or 1, so xor with 1 is a logical not.
                a.XorImm8(Reg.RAX, 1);
                return Ty.Bool;
            }
            case Binary b: return GenBinary(b);
            case BuiltinCall c: return GenBuiltin(c);
            case ListenExpr li:
                a.Call(li.Number ? rt.ListenNumber : rt.ReadLine);
                return li.Number ? Ty.Int : Ty.Str;
            case Call call:
                if (forms.TryGetValue(call.Name, out var form))
                    return GenNew(call, form);
                return GenCall(call);
        }
        throw new VelberexError(e.Line, "Velberex has no idea what that is.");
    }

    FieldInfo FieldOf(Ty t, string name, int line)
    {
        if (t.Kind == K.Nobody)
            throw new VelberexError(line, "Nobody has no field called '" + name + "'. Fill it in with a Form first.");
        if (t.Kind != K.Rec)
            throw new VelberexError(line, $"You can only use .{name} on a Form, but this is {Name(t)}.");
        return t.Form!.Fields.FirstOrDefault(x => x.Name == name)
            ?? throw new VelberexError(line, $"A {t.Form.Name} has no field called '{name}'. Its fields are: {string.Join(", ", t.Form.Fields.Select(x => x.Name))}.");
    }

    /// <summary>Nobody is a zero pointer. Touching it tells you whose fault that is.</summary>
    void NullCheck()
    {
        a.Test(Reg.RAX, Reg.RAX);
        a.Jcc(Cc.E, rt.NullRec);
    }

    Ty GenListLit(ListLit ll)
    {
        a.Call(rt.ListNew);
        // An empty literal still makes a real list at run time, but its kind stays unknown until
        // something uses it.
        if (ll.Items.Count == 0) return Ty.EmptyList;      // kind decided by use
        a.Push(Reg.RAX);
        Ty? elem = null;
        foreach (var item in ll.Items)
        {
            var t = GenExpr(item);
            if (elem == null) elem = t;
            else
            {
                var u = Unify(elem, t)
                    ?? throw new VelberexError(ll.Line, $"Everything in a list must be the same kind: this is {Name(t)} but the list holds {Plural(elem)}. (For decimals write 1.0, not 1.)");
                elem = u;
            }
            a.Mov(Reg.RCX, Reg.RAX);
            // The list stays on the stack while each item is generated, because an item's code can
            // use any register.
            a.Raw(0x48, 0x8B, 0x04, 0x24);               // mov rax, [rsp]  (the list)
            a.Call(rt.ListAdd);
        }
        a.Pop(Reg.RAX);
        if (elem!.IsUnsure)
            throw new VelberexError(ll.Line, "I can't tell what kind of things go in that list. Put a real value in it.");
        return ListOf(elem);
    }

    Ty GenDictLit(DictLit dl)
    {
        a.Call(rt.DictNew);
        if (dl.Pairs.Count == 0) return Ty.EmptyDict;      // kind decided by use
        a.Push(Reg.RAX);
        Ty? vt = null;
        foreach (var (k, v) in dl.Pairs)
        {
            var kt = GenExpr(k);
            if (kt.Kind != K.Str) throw new VelberexError(k.Line, "A dictionary key must be words, but you gave " + Name(kt) + ".");
            a.Push(Reg.RAX);
            var t = GenExpr(v);
            if (vt == null) vt = t;
            else
            {
                var u = Unify(vt, t)
                    ?? throw new VelberexError(v.Line, $"Everything in a dictionary must be the same kind: this is {Name(t)} but it holds {Plural(vt)}.");
                vt = u;
            }
            a.Mov(Reg.RDX, Reg.RAX);                     // value
            a.Pop(Reg.RCX);                              // key
            a.Raw(0x48, 0x8B, 0x04, 0x24);               // mov rax,[rsp]  the dictionary
            a.Call(rt.DictSet);
        }
        a.Pop(Reg.RAX);
        if (vt!.IsUnsure)
            throw new VelberexError(dl.Line, "I can't tell what kind of values go in that dictionary. Put a real value in it.");
        return DictOf(vt);
    }

    Ty GenNew(Call c, FormInfo f)
    {
        int want = f.Fields.Count;
        // A Form can be given every field or none. Anything in between is refused.
        if (c.Args.Count != 0 && c.Args.Count != want)
            throw new VelberexError(c.Line, $"Form '{f.Name}' has {want} {(want == 1 ? "field" : "fields")} ({string.Join(", ", f.Fields.Select(x => x.Name))}). Give all of them, or none to start empty.");

        for (int i = 0; i < c.Args.Count; i++)
        {
            var t = GenExpr(c.Args[i]);
            var fd = f.Fields[i];
            if (!Fits(fd.Ty, t, out bool toDec))
                throw new VelberexError(c.Args[i].Line, $"'{fd.Name}' holds {Name(fd.Ty)}, but you gave it {Name(t)}.");
            if (toDec) ToDec();
            a.Push(Reg.RAX);
        }
        a.Call(NewRoutine(f));                           // rax = a fresh one, containers filled with []/{} or Nobody
        // The field values come off the stack last first, so they are stored from the last field
        // back to the first.
        for (int i = c.Args.Count - 1; i >= 0; i--)
        {
            a.Pop(Reg.RCX);
            a.Store(Reg.RAX, f.Fields[i].Offset, Reg.RCX);
        }
        return f.Type;
    }

    /// <summary>
    /// Makes a Form: space for the fields, with a list or a dictionary already
    /// in every one that holds one. [] and {} say what they are when they are
    /// made, and a word you never filled in is empty rather than a mistake.
    /// </summary>
    Label NewRoutine(FormInfo f)
    {
        if (newRoutines.TryGetValue(f, out var lbl)) return lbl;
        lbl = new Label();
        newRoutines[f] = lbl;
        var body = new Label();
        // The routine body is jumped over, so it can be emitted in the middle of whatever code is
        // being generated.
        a.Jmp(body);
        a.Bind(lbl);
        // Each field takes 8 bytes. Fields that are not words or containers are left as AllocRaw
        // gives them, and field offsets are 8 times the field's position.
        a.MovImm(Reg.RDX, 8 * f.Fields.Count);
        a.Call(rt.AllocRaw);
        foreach (var fd in f.Fields)
            switch (fd.Ty.Kind)
            {
                case K.Str:
                    a.LeaData(Reg.RCX, a.Str(""));       // words you did not fill in are empty
                    a.Store(Reg.RAX, fd.Offset, Reg.RCX);
                    break;
                case K.List:
                case K.Dict:
                    a.Push(Reg.RAX);
                    a.Call(fd.Ty.Kind == K.List ? rt.ListNew : rt.DictNew);
                    a.Mov(Reg.RCX, Reg.RAX);             // its own empty box for every one of them
                    a.Pop(Reg.RAX);
                    a.Store(Reg.RAX, fd.Offset, Reg.RCX);
                    break;
            }
        a.Ret();
        a.Bind(body);
        return lbl;
    }

    Ty GenCall(Call c)
    {
        if (!defs.TryGetValue(c.Name, out var def))
            throw new VelberexError(c.Line, "There is no Lesson called '" + c.Name + "'. Did you skip class?");
        if (def.Params.Count != c.Args.Count)
            throw new VelberexError(c.Line, $"Lesson '{c.Name}' needs {def.Params.Count} {(def.Params.Count == 1 ? "answer" : "answers")} but you gave {c.Args.Count}.");

        var tys = new Ty[c.Args.Count];
        for (int i = 0; i < tys.Length; i++)
        {
            tys[i] = GenExpr(c.Args[i]);
            a.Push(Reg.RAX);
        }
        // One copy per shape of answer.
        var key = c.Name + ":" + string.Join(",", tys.Select(t => t.Id));
        if (!instances.TryGetValue(key, out var inst))
            inst = Instantiate(def, tys, key);
        else if (inst.InProgress && inst.Ret == null)
        {
            // A lesson that calls itself before any HandIn has said what it
            // hands back: work it out from a HandIn that doesn't depend on
            // that call.
            if (speculating) { unknownHit = true; a.Call(inst.L); return Ty.Int; }
            // Outside speculation, the kind is fixed once, here, and stays set on the instance so
            // later recursive calls reuse it.
            inst.Ret = InferReturn(def, tys)
                ?? throw new VelberexError(c.Line, "I can't tell what '" + c.Name + "' hands back, because every HandIn depends on calling itself. Add a plain one like HandIn 0.");
        }
        a.Call(inst.L);
        // The caller pushed the answers and removes them after the call, because the routine only
        // does leave and ret. For example, three answers means rsp goes up by 24.
        if (tys.Length > 0) a.AddImm(Reg.RSP, 8 * tys.Length);   // the call slid the answers under the return (see Instantiate)
        return inst.Ret ?? Ty.Int;
    }

    /// <summary>
    /// What a Lesson that is still being written would hand back, found by
    /// writing its body into a throwaway assembler. The first HandIn whose
    /// kind doesn't depend on the lesson calling itself decides it;
    /// everything made on the way is thrown away again.
    /// </summary>
    Ty? InferReturn(LessonDef def, Ty[] tys)
    {
        // The throwaway run changes almost all of the generator's state: the assembler, the
        // routine caches, the scopes, the slot count, the loops and the speculation flags. Every
        // one is saved here and put back in the finally block. Labels made during the run belong
        // only to the throwaway assembler.
        var save = a;
        // The caches are copied and later restored, so a routine first asked for while speculating
        // is never looked up afterwards in the real assembler, where it was never emitted.
        var i = new Dictionary<string, Instance>(instances);
        var st = new Dictionary<int, Label>(strRoutines); var eq = new Dictionary<int, Label>(eqRoutines);
        var ne = new Dictionary<FormInfo, Label>(newRoutines); var fc = new Dictionary<(FormInfo, string), Label>(fieldCompares);
        var sc = scopes; int sl = slots; bool il = inLesson; var c = cur;
        var lp = loops.ToArray();
        var spec = speculating; var unk = unknownHit; var tg = specTarget;
        var fo = specFound; var hit = specAnyHandIn; var sk = specSkipped;
        a = new Asm();
        (speculating, unknownHit) = (true, false);
        loops.Clear();
        var target = new Instance { InProgress = true };        // the answer wants a label it can call
        (specTarget, specFound, specAnyHandIn, specSkipped) = (target, null, false, false);
        Ty? first = null;
        bool died = false;
        try
        {
            scopes = new() { new() };
            int n = def.Params.Count;
            // The offsets must match Instantiate, or the kinds would be learned from the wrong
            // slots.
            for (int k = 0; k < n; k++) scopes[0][def.Params[k]] = new Var { Ty = tys[k], Off = 16 + 8 * (n - 1 - k) };   // same offsets as Instantiate
            slots = 0; inLesson = true; cur = target;
            foreach (var s in def.Body) GenStmt(s);
        }
        catch (VelberexError) { died = true; }
        finally
        {
            // A run with no HandIn, no skipped line and no mistake can only fall off the end, and
            // falling off the end hands back zero, so the answer is a number. If a line was
            // skipped or something went wrong, the answer is null, meaning it is unknown.
            first = specFound ?? (!died && !specSkipped && !specAnyHandIn ? Ty.Int : null);   // cannot reach a HandIn: it can only run off the end, which hands back 0
            a = save;
            Restore(instances, i); Restore(strRoutines, st); Restore(eqRoutines, eq);
            Restore(newRoutines, ne); Restore(fieldCompares, fc);
            scopes = sc; slots = sl; inLesson = il; cur = c;
            loops.Clear();
            foreach (var x in lp.Reverse()) loops.Push(x);
            speculating = spec; unknownHit = unk;
            (specTarget, specFound, specAnyHandIn, specSkipped) = (tg, fo, hit, sk);
        }
        return first;
    }

    static void Restore<TK, TV>(Dictionary<TK, TV> live, Dictionary<TK, TV> snapshot) where TK : notnull
    {
        live.Clear();
        foreach (var kv in snapshot) live[kv.Key] = kv.Value;
    }

    Instance Instantiate(LessonDef def, Ty[] tys, string key)
    {
        var inst = new Instance { InProgress = true };
        // It is registered before the body is generated, so a recursive call finds an instance
        // that is still in progress rather than instantiating a second copy.
        instances[key] = inst;                           // before the body, so a lesson that calls itself finds this one

        var sc = scopes; int sl = slots; bool il = inLesson; var c = cur;
        var lp = loops.ToArray();
        loops.Clear();

        var over = new Label();
        a.Jmp(over);
        a.Bind(inst.L);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        int frame = a.SubRspPatchable();

        scopes = new() { new() };
        int n = def.Params.Count;
        for (int i = 0; i < n; i++)
            // The answers were pushed in order, so the last is on top: the
            // last parameter is at [rbp+16] and the first at [rbp+16+8n-8].
            if (!scopes[0].TryAdd(def.Params[i], new Var { Ty = tys[i], Off = 16 + 8 * (n - 1 - i) }))
                throw new VelberexError(def.Line, "Two parameters called '" + def.Params[i] + "'. Copying isn't allowed.");
        slots = 0;
        inLesson = true; cur = inst;
        foreach (var s in def.Body) GenStmt(s);

        // A lesson can finish without handing anything in. Then it hands
        // back empty words for words, an empty box for a box, and zero
        // (Nobody for a Form) for the rest.
        var rt0 = inst.Ret ?? Ty.Int;
        if (rt0.Kind == K.Str) a.LeaData(Reg.RAX, a.Str(""));
        else if (rt0.Kind == K.List) a.Call(rt.ListNew);
        else if (rt0.Kind == K.Dict) a.Call(rt.DictNew);
        else a.Xor(Reg.RAX, Reg.RAX);
        a.Leave();
        a.Ret();
        // The frame size is patched in only after the body is done, once every slot is counted. It
        // is rounded up to 16 to keep the stack aligned. For example, 3 slots gives 24, which
        // rounds up to 32.
        a.PatchI32(frame, (slots * 8 + 15) & -16);

        inst.Ret = rt0;
        inst.InProgress = false;
        a.Bind(over);

        scopes = sc; slots = sl; inLesson = il; cur = c;
        loops.Clear();
        foreach (var x in lp.Reverse()) loops.Push(x);
        return inst;
    }

    // -------- arithmetic and comparisons ------------------------------------

    Ty GenBinary(Binary b)
    {
        if (b.Op is "&&" or "||")
        {
            var done = new Label();
            var lt = GenExpr(b.Left);
            a.Test(Reg.RAX, Reg.RAX);
            // When the jump is taken, rax still holds the left value, which is already the answer:
            // 0 for &&, nonzero for ||.
            a.Jcc(b.Op == "&&" ? Cc.E : Cc.NE, done);        // short-circuit: the right side may not run
            var rt2 = GenExpr(b.Right);
            a.Bind(done);
            // The kinds are checked only after both sides are generated, so a mistake on either
            // side is explained in the same words.
            Need(b, lt, rt2, Ty.Bool);
            return Ty.Bool;
        }

        var l = GenExpr(b.Left);
        a.Push(Reg.RAX);
        var r = GenExpr(b.Right);

        if (b.Op == "+" && (l.Kind == K.Str || r.Kind == K.Str))
        {
            ToWords(r, b.Line);
            a.Push(Reg.RAX);
            // This loads the left value, which is now one slot below the pushed right-hand words,
            // so both parts are turned into words with the left one in rax.
            a.Raw(0x48, 0x8B, 0x44, 0x24, 0x08);
            ToWords(l, b.Line);
            a.Pop(Reg.RCX);
            // This drops the original left value that was still on the stack.
            a.AddImm(Reg.RSP, 8);
            a.Call(rt.StrConcat);
            return Ty.Str;
        }

        bool numeric = l.IsNum && r.IsNum;
        bool dec = l.Kind == K.Dec || r.Kind == K.Dec;
        switch (b.Op)
        {
            case "+": case "-": case "*":
                if (!numeric) throw NeedNumbers(b, l, r);
                if (dec)
                {
                    var (left, right) = (l, r);
                    byte op = b.Op switch { "+" => 0x58, "-" => 0x5C, _ => 0x59 };
                    return DecMath(left, right, op, false);
                }
                a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                if (b.Op == "+") a.Add(Reg.RAX, Reg.RCX);
                else if (b.Op == "-") a.Sub(Reg.RAX, Reg.RCX);
                else a.Imul(Reg.RAX, Reg.RCX);
                return Ty.Int;
            case "/":
                if (!numeric) throw NeedNumbers(b, l, r);
                if (dec) return DecMath(l, r, 0x5E, true);
                a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                // Division by zero goes to the runtime's DivZero instead of letting idiv fault.
                a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, rt.DivZero);
                // cqo sign-extends rax into rdx, which idiv needs for a signed 64-bit divide.
                a.Cqo();
                a.Idiv(Reg.RCX);
                return Ty.Int;
            case "%":
                if (l.Kind != K.Int || r.Kind != K.Int)
                    throw new VelberexError(b.Line, $"'%' only works on whole numbers, but you gave {Name(l)} and {Name(r)}.");
                a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, rt.DivZero);
                a.Cqo();
                a.Idiv(Reg.RCX);
                // The remainder left by idiv takes the sign of the left side. For example, -7 % 3
                // is -1.
                a.Mov(Reg.RAX, Reg.RDX);
                return Ty.Int;
            case "<=": case ">=": case "<": case ">":
                if (l.Kind == K.Str && r.Kind == K.Str)
                {
                    a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                    a.Call(rt.CmpStr);
                    a.CmpImm8(Reg.RAX, 0);
                    a.SetCc(b.Op switch { "<" => Cc.L, ">" => Cc.G, "<=" => Cc.LE, _ => Cc.GE });
                    return Ty.Bool;
                }
                if (!numeric) throw NeedNumbers(b, l, r);
                return Compare(b.Op, l, r);
            default:  // == !=
                if (numeric) return Compare(b.Op, l, r);
                var u = Unify(l, r);
                if (u == null)
                    throw new VelberexError(b.Line, $"You can't compare {Name(l)} with {Name(r)}. That's apples and oranges.");
                if (u.Kind is K.EmptyList or K.EmptyDict)
                    throw new VelberexError(b.Line, "I don't know what's in those lists yet, so I can't compare them. Add something first.");
                a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
                // Truth values and Nobody compare as plain bits. Anything bigger goes through an
                // equality routine made for its shape.
                if (u.Kind is K.Bool or K.Nobody)
                {
                    a.Cmp(Reg.RAX, Reg.RCX);
                    a.SetCc(b.Op == "==" ? Cc.E : Cc.NE);
                    return Ty.Bool;
                }
                a.Call(EqRoutine(u));
                if (b.Op == "!=") a.XorImm8(Reg.RAX, 1);
                return Ty.Bool;
        }
    }

    VelberexError NeedNumbers(Binary b, Ty l, Ty r) => new(b.Line,
        b.Op == "+"
            ? $"'+' needs numbers on both sides (or words, to join), but you gave {Name(l)} and {Name(r)}."
            : $"'{b.Op}' needs numbers on both sides, but you gave {Name(l)} and {Name(r)}.");

    /// <summary>Left in xmm0 and right in xmm1, converting whichever is a whole number.</summary>
    void PrepDec(Ty left, Ty right)
    {
        if (right.Kind == K.Int) ToDec();
        a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
        if (left.Kind == K.Int) ToDec();
        a.MovqToXmm(Xmm.XMM0, Reg.RAX);
        a.MovqToXmm(Xmm.XMM1, Reg.RCX);
    }

    /// <summary>+ - * / when at least one side is a decimal. xmm0 and xmm1, like the calculator keys.</summary>
    Ty DecMath(Ty left, Ty right, byte op, bool checkZero)
    {
        PrepDec(left, right);                   // left --> xmm0, right --> xmm1
        if (checkZero)
        {
            a.Mov(Reg.RDX, Reg.RCX);
            // Doubling shifts the sign bit out, so the result is zero only when every other bit
            // was zero, which is exactly +0.0 or -0.0.
            a.Add(Reg.RDX, Reg.RDX);            // drops the sign: +0.0 and -0.0 both catch
            a.Jcc(Cc.E, rt.DivZero);
        }
        a.Sd(op, Xmm.XMM0, Xmm.XMM1);
        a.MovqFromXmm(Reg.RAX, Xmm.XMM0);
        return Ty.Dec;
    }

    /// <summary>&lt; &gt; &lt;= &gt;= == != between numbers: whole numbers directly, anything with a decimal in xmm0 and xmm1.</summary>
    Ty Compare(string op, Ty left, Ty right)
    {
        if (left.Kind == K.Int && right.Kind == K.Int)
        {
            a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX);
            a.Cmp(Reg.RAX, Reg.RCX);
            a.SetCc(op switch { "<" => Cc.L, ">" => Cc.G, "<=" => Cc.LE, ">=" => Cc.GE, "==" => Cc.E, _ => Cc.NE });
            return Ty.Bool;
        }
        PrepDec(left, right);                   // left --> xmm0, right --> xmm1
        switch (op)
        {
            // The operands are swapped so that the unsigned "above" conditions can be used. These
            // are false when either value is NaN, so a comparison with NaN is Wrong.
            case "<":  a.Ucomisd(Xmm.XMM1, Xmm.XMM0); a.SetCc(Cc.A); break;   // left < right
            case ">":  a.Ucomisd(Xmm.XMM0, Xmm.XMM1); a.SetCc(Cc.A); break;
            case "<=": a.Ucomisd(Xmm.XMM1, Xmm.XMM0); a.SetCc(Cc.AE); break;
            case ">=": a.Ucomisd(Xmm.XMM0, Xmm.XMM1); a.SetCc(Cc.AE); break;
            // NaN sets the zero flag as "equal" does, and the parity flag too, so == also needs
            // parity clear and != is Correct when it is set.
            case "==": a.Ucomisd(Xmm.XMM0, Xmm.XMM1); a.SetCc(Cc.NP); a.Mov(Reg.RCX, Reg.RAX); a.SetCc(Cc.E); a.And(Reg.RAX, Reg.RCX); break;
            default:   a.Ucomisd(Xmm.XMM0, Xmm.XMM1); a.SetCc(Cc.P); a.Mov(Reg.RCX, Reg.RAX); a.SetCc(Cc.NE); a.Or(Reg.RAX, Reg.RCX); break;
        }
        return Ty.Bool;
    }

    static void Need(Binary b, Ty l, Ty r, Ty want)
    {
        if (l.Kind != want.Kind || r.Kind != want.Kind)
            throw new VelberexError(b.Line, $"'{b.Op}' needs {Name(want)} on both sides, but you gave {Name(l)} and {Name(r)}.");
    }

    // -------- making words for every kind of thing --------------------------
    //
    // Each shape of list, dictionary or Form gets its own routine that turns
    // it into words.

    /// <summary>rax holds a value of this kind; rax holds its words, using the other registers however it likes.</summary>
    void ToWords(Ty t, int line)
    {
        switch (t.Kind)
        {
            case K.Int: a.Call(rt.IntToStr); break;
            case K.Dec: a.Call(rt.DecToStr); break;
            case K.Bool: a.Call(rt.BoolToStr); break;
            case K.Nobody: a.LeaData(Reg.RAX, a.Str("Nobody")); break;
            case K.EmptyList or K.EmptyDict:
                throw new VelberexError(line, "I don't know what's in that yet, so I can't show it. Add something to it first.");
            case K.Str: break;
            default: a.Call(StrRoutine(t)); break;
        }
    }

    /// <summary>The same, inside a list or dictionary: words here are framed in quote marks, the way Velberex writes them.</summary>
    void NestedToWords(Ty e)
    {
        switch (e.Kind)
        {
            case K.Int: a.Call(rt.IntToStr); break;
            case K.Dec: a.Call(rt.DecToStr); break;
            case K.Bool: a.Call(rt.BoolToStr); break;
            case K.Str:
            {
                int q = a.Str("\"");
                // The value is parked in the caller's frame slot at -40, so every routine that
                // uses this must have a frame of at least 48 bytes.
                a.StoreRbp(-40, Reg.RAX);
                a.LeaData(Reg.RAX, q); a.LoadRbp(Reg.RCX, -40); a.Call(rt.StrConcat);   // "..
                a.LeaData(Reg.RCX, q); a.Call(rt.StrConcat);                              // ..."
                break;
            }
            case K.Nobody: a.LeaData(Reg.RAX, a.Str("Nobody")); break;
            default: a.Call(StrRoutine(e)); break;        // containers and dictionaries have their own words too
        }
    }

    /// <summary>
    /// [0, 2, 9, 36] for a whole number list, {red: 255} for a dictionary,
    /// Student(name: Maths Police Officer, mark: 70) for a mark sheet.
    /// </summary>
    Label StrRoutine(Ty t)
    {
        if (strRoutines.TryGetValue(t.Id, out var existing)) return existing;
        var lbl = new Label();
        // Registered before its body is written, so a nested shape that comes back round to this
        // one gets the label instead of starting a second copy without end.
        strRoutines[t.Id] = lbl;                // registered first, so a list in a dictionary, or a dictionary in a Form, can usefully ask for it

        // Its own words, before its own body: the body calls them, and a
        // routine that is half-finished cannot be jumped back into.
        if (t.Kind is K.List or K.Dict && t.Elem!.IsContainer) StrRoutine(t.Elem!);
        if (t.Kind == K.Rec)
            foreach (var fld in t.Form!.Fields)
                if (fld.Ty.IsContainer) StrRoutine(fld.Ty);

        var over = new Label();
        a.Jmp(over);

        const int FRAME = 64;            // v [rbp-8], buf [rbp-24], i [rbp-32]
        a.Bind(lbl);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, FRAME);
        a.StoreRbp(-8, Reg.RAX);

        switch (t.Kind)
        {
            case K.List:
            {
                // a, b, c  --  but [] has no ", " either side of it at all
                var loop = new Label(); var done = new Label(); var noSep = new Label();
                // The counter at [rbp-32] starts at zero. A separator is only added before items
                // after the first, so [] and [5] have no stray commas.
                Start("["); a.Xor(Reg.RAX, Reg.RAX); a.StoreRbp(-32, Reg.RAX);
                a.Bind(loop);
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RDX, Reg.RAX, 0); a.LoadRbp(Reg.RCX, -32);
                a.Cmp(Reg.RCX, Reg.RDX); a.Jcc(Cc.AE, done);
                a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, noSep);
                Const(", ");
                a.Bind(noSep);
                // The items of a list start at the pointer held at [list+16]. A dictionary keeps
                // its keys at +16 and its values at +24.
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, 16);
                a.LoadRbp(Reg.RCX, -32); a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
                NestedToWords(t.Elem!);                  // an element fits in rax
                Append();
                a.LoadRbp(Reg.RAX, -32); a.Inc(Reg.RAX); a.StoreRbp(-32, Reg.RAX);
                a.Jmp(loop);
                a.Bind(done);
                Const("]");
                break;
            }
            case K.Dict:
            {
                var loop = new Label(); var done = new Label(); var noSep = new Label();
                Start("{"); a.Xor(Reg.RAX, Reg.RAX); a.StoreRbp(-32, Reg.RAX);
                a.Bind(loop);
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RDX, Reg.RAX, 0); a.LoadRbp(Reg.RCX, -32);
                a.Cmp(Reg.RCX, Reg.RDX); a.Jcc(Cc.AE, done);
                a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, noSep);
                Const(", ");
                a.Bind(noSep);
                // name: mark
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, 16);
                a.LoadRbp(Reg.RCX, -32); a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
                NestedToWords(Ty.Str);                   // a key is always words
                Append();
                Const(": ");
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, 24);
                a.LoadRbp(Reg.RCX, -32); a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
                NestedToWords(t.Elem!);
                Append();
                a.LoadRbp(Reg.RAX, -32); a.Inc(Reg.RAX); a.StoreRbp(-32, Reg.RAX);
                a.Jmp(loop);
                a.Bind(done);
                Const("}");
                break;
            }
            default:
            {
                // A Form is a pointer, so one that was never filled in is
                // Nobody, not a dictionary of empty fields.
                var has = new Label();
                // A Nobody Form returns straight away as "Nobody" and never touches its fields.
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.NE, has);
                a.LeaData(Reg.RAX, a.Str("Nobody"));
                a.Leave();
                a.Ret();
                a.Bind(has);
                var f = t.Form!;
                Start(f.Name + "(");
                for (int i = 0; i < f.Fields.Count; i++)
                {
                    var fd = f.Fields[i];
                    Const(fd.Name + ": ");
                    a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, fd.Offset);
                    NestedToWords(fd.Ty);
                    Append();
                    if (i < f.Fields.Count - 1) Const(", ");
                }
                Const(")");
                break;
            }
        }

        a.LoadRbp(Reg.RAX, -24);
        a.Leave();
        a.Ret();
        a.Bind(over);
        return lbl;

        // Starts the words with a literal.
        void Start(string literal)
        {
            a.LeaData(Reg.RAX, a.Str(literal));
            a.StoreRbp(-24, Reg.RAX);
        }
        void Append() { a.Mov(Reg.RCX, Reg.RAX); a.LoadRbp(Reg.RAX, -24); a.Call(rt.StrConcat); a.StoreRbp(-24, Reg.RAX); }
        void Const(string literal)
        {
            a.LoadRbp(Reg.RAX, -24);
            a.LeaData(Reg.RCX, a.Str(literal));
            a.Call(rt.StrConcat);
            a.StoreRbp(-24, Reg.RAX);
        }
    }

    /// <summary>
    /// Two values of this kind, compared the way Velberex compares them: a list
    /// of scores compares score by score, and Student(mark: 12) == Student(mark: 12)
    /// is Correct for two different Forms in two different homework books. On
    /// zeros and ones.
    /// </summary>
    Label EqRoutine(Ty t)
    {
        switch (t.Kind)
        {
            case K.Str:
                return rt.StrEq;                 // compares the words themselves
            case K.Int: case K.Dec: case K.Bool: case K.Nobody:
                return rt.EqRaw;
        }
        if (eqRoutines.TryGetValue(t.Id, out var existing)) return existing;
        var lbl = new Label();
        eqRoutines[t.Id] = lbl;
        // As with StrRoutine, the element's comparison is written out first, so that its body
        // never lands inside this one.
        if (t.Kind is K.List or K.Dict && t.Elem!.IsContainer) EqRoutine(t.Elem!);
        if (t.Kind == K.Rec) foreach (var f in t.Form!.Fields) if (f.Ty.IsContainer) EqRoutine(f.Ty);

        var over = new Label();
        a.Jmp(over);

        var diff = new Label(); var yes = new Label();
        a.Bind(lbl);
        a.Push(Reg.RBP);
        a.Mov(Reg.RBP, Reg.RSP);
        a.SubImm(Reg.RSP, 48);
        a.StoreRbp(-8, Reg.RAX);
        a.StoreRbp(-16, Reg.RCX);

        switch (t.Kind)
        {
            case K.List:
            {
                // [12, 9] == [12, 9], element by element
                var loop = new Label();
                var cmp = EqRoutine(t.Elem!);
                // Different lengths settle it early. Otherwise items are compared by position, and
                // the first that differs ends the comparison.
                a.Load(Reg.RDX, Reg.RAX, 0); a.Load(Reg.RBX, Reg.RCX, 0);
                a.Cmp(Reg.RDX, Reg.RBX); a.Jcc(Cc.NE, diff);            // [12] != [12, 9]
                a.Xor(Reg.RAX, Reg.RAX); a.StoreRbp(-24, Reg.RAX);
                a.Bind(loop);
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RDX, Reg.RAX, 0);
                a.LoadRbp(Reg.RCX, -24); a.Cmp(Reg.RCX, Reg.RDX); a.Jcc(Cc.AE, yes);
                a.Load(Reg.RAX, Reg.RAX, 16); a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RCX);
                a.LoadRbp(Reg.RDX, -16); a.Load(Reg.RDX, Reg.RDX, 16);
                a.LoadIdx(Reg.RCX, Reg.RDX, Reg.RCX);
                a.Call(cmp);
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, diff);
                a.LoadRbp(Reg.RAX, -24); a.Inc(Reg.RAX); a.StoreRbp(-24, Reg.RAX);
                a.Jmp(loop);
                break;
            }
            case K.Dict:
            {
                // Same names and the same answers, whatever order they were put in
                var loop = new Label();
                var cmp = EqRoutine(t.Elem!);
                a.Load(Reg.RDX, Reg.RAX, 0); a.Load(Reg.RBX, Reg.RCX, 0);
                a.Cmp(Reg.RDX, Reg.RBX); a.Jcc(Cc.NE, diff);
                a.Xor(Reg.RAX, Reg.RAX); a.StoreRbp(-24, Reg.RAX);
                a.Bind(loop);
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RDX, Reg.RAX, 0);
                a.LoadRbp(Reg.RCX, -24); a.Cmp(Reg.RCX, Reg.RDX); a.Jcc(Cc.AE, yes);
                // This dictionary's key is looked for in the other one by name, so the order of
                // insertion does not matter. Because the lengths are equal, finding every key is
                // enough.
                a.Load(Reg.RDX, Reg.RAX, 16); a.LoadIdx(Reg.RCX, Reg.RDX, Reg.RCX);   // the word we are looking for
                a.LoadRbp(Reg.RAX, -16);
                a.Call(rt.DictFind);                               // its place in the other one, or -1
                // DictFind gives -1 when the key is missing, which makes the sign flag show a
                // difference.
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.S, diff);
                a.LoadRbp(Reg.RDX, -16); a.Load(Reg.RDX, Reg.RDX, 24);
                a.LoadIdx(Reg.RCX, Reg.RDX, Reg.RAX);                 // its answer over there
                a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, 24);
                a.LoadRbp(Reg.RDX, -24); a.LoadIdx(Reg.RAX, Reg.RAX, Reg.RDX);        // its answer over here
                a.Call(cmp);
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, diff);
                a.LoadRbp(Reg.RAX, -24); a.Inc(Reg.RAX); a.StoreRbp(-24, Reg.RAX);
                a.Jmp(loop);
                break;
            }
            default:         // a Form: must be the same place, or every field alike
                // Two pointers to the same Form are equal without looking at their fields. If only
                // one side is Nobody, they differ.
                a.Cmp(Reg.RAX, Reg.RCX); a.Jcc(Cc.E, yes);              // the same form in the same book
                a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, diff);            // Nobody only agrees with Nobody
                a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, diff);
                foreach (var f in t.Form!.Fields)
                {
                    var cmp = EqRoutine(f.Ty);
                    a.LoadRbp(Reg.RAX, -8); a.Load(Reg.RAX, Reg.RAX, f.Offset);
                    a.LoadRbp(Reg.RCX, -16); a.Load(Reg.RCX, Reg.RCX, f.Offset);
                    a.Call(cmp);
                    a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, diff);
                }
                break;
        }

        a.Bind(yes);
        a.MovImm(Reg.RAX, 1);
        a.Leave();
        a.Ret();
        a.Bind(diff);
        a.Xor(Reg.RAX, Reg.RAX);
        a.Leave();
        a.Ret();
        a.Bind(over);
        return lbl;
    }

    /// <summary>The ordering used to sort, or to find the biggest or smallest, of numbers, decimals or words.</summary>
    Label CompareFor(Ty t) => t.Kind == K.Str ? rt.CmpStr : t.Kind == K.Dec ? rt.CmpDec : rt.CmpInt;

    /// <summary>A comparison for one field of one Form: takes the two Forms in rax and rcx and compares that field of each.</summary>
    Label FieldCompare(FormInfo f, FieldInfo fld)
    {
        if (fieldCompares.TryGetValue((f, fld.Name), out var lbl)) return lbl;
        lbl = new Label();
        fieldCompares[(f, fld.Name)] = lbl;
        var body = new Label();
        a.Jmp(body);
        a.Bind(lbl);                            // (rax, rcx): first form, second form
        // Sorting a list that has Nobody in it stops in the runtime's NullRec instead of reading
        // address zero.
        a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, rt.NullRec);    // Nobody has no mark to sort by
        a.Test(Reg.RCX, Reg.RCX); a.Jcc(Cc.E, rt.NullRec);
        a.Load(Reg.RAX, Reg.RAX, fld.Offset);
        a.Load(Reg.RCX, Reg.RCX, fld.Offset);
        // This is a tail jump. The ordering routine returns straight to whoever called this one.
        a.Jmp(CompareFor(fld.Ty));
        a.Bind(body);
        return lbl;
    }

    // -------- built-ins ------------------------------------------------------

    // Exactly the number each one is taught with, and no more: a call that
    // has the wrong count is explained, where it is written.
    static readonly Dictionary<string, int> Arity = new()
    {
        ["Length"] = 1, ["Upper"] = 1, ["Lower"] = 1, ["Trim"] = 1,
        ["Contains"] = 2, ["Find"] = 2, ["Part"] = 3,
        ["ToNumber"] = 1, ["IsNumber"] = 1,
        ["Join"] = 2, ["Split"] = 2,
        ["ToDecimal"] = 1, ["IsDecimal"] = 1,
        ["Root"] = 1, ["Power"] = 2,
        ["Absolute"] = 1, ["Floor"] = 1, ["Ceil"] = 1, ["Round"] = 1,
        ["Fixed"] = 2,
        ["Pi"] = 0, ["ListenDecimal"] = 0, ["Random"] = 0,
        ["Pick"] = 2, ["Choose"] = 1, ["Shuffle"] = 1,
        ["Add"] = 2, ["RemoveAt"] = 2, ["Pop"] = 1, ["Sort"] = 1, ["SortBy"] = 2,
        ["Reverse"] = 1, ["Sum"] = 1, ["Max"] = 1, ["Min"] = 1,
        ["Has"] = 2, ["GetOr"] = 3, ["Remove"] = 2, ["Keys"] = 1, ["Values"] = 1,
        ["Copy"] = 1, ["Same"] = 2,
    };

    // What each argument has to be, and the mistake made when it isn't, so
    // it is the same words for every function and no function can get one
    // right that another got wrong.
    struct BuiltinArgs
    {
        public BuiltinCall c;
        public string n;
        public Ty[] tys;
    }

    VelberexError Bad(int i, string expected, ref BuiltinArgs b) => new(b.c.Args[i].Line,
        $"Velberex.{b.n} wants {expected} here, but you gave {Name(b.tys[i])}.");

    void NeedWords(int i, ref BuiltinArgs b) { if (b.tys[i].Kind != K.Str) throw Bad(i, "words", ref b); }
    void NeedWhole(int i, ref BuiltinArgs b) { if (b.tys[i].Kind != K.Int) throw Bad(i, "a whole number", ref b); }
    void NeedNumber(int i, Reg r, ref BuiltinArgs b)            // decimal, but a number may stand in for one: 9 is 9.0
    {
        if (!b.tys[i].IsNum) throw Bad(i, "a number", ref b);
        if (b.tys[i].Kind == Ty.Int.Kind) ToDec(r);     // whole number --> decimal, the way it sits in calculator's keys
    }

    /// <summary>A list whose kind is known.</summary>
    Ty NeedList(int i, ref BuiltinArgs b)
    {
        if (b.tys[i].Kind != K.List && b.tys[i].Kind != K.EmptyList)
            throw Bad(i, "a list", ref b);
        return KnownList(b.tys[i], b.c.Args[i].Line);
    }

    /// <summary>A dictionary whose kind is known.</summary>
    Ty NeedDict(int i, ref BuiltinArgs b)
    {
        if (b.tys[i].Kind != K.Dict && b.tys[i].Kind != K.EmptyDict)
            throw Bad(i, "a dictionary", ref b);
        return KnownDict(b.tys[i], b.c.Args[i].Line);
    }

    /// <summary>The variable behind argument i, when that argument is one.</summary>
    Var? VarOf(int i, ref BuiltinArgs b) => b.c.Args[i] is VarRef v ? Lookup(v.Name) : null;

    /// <summary>
    /// The kind of item a list holds: from the list, or, when the list is
    /// empty, from the things it is being asked to hold.
    /// </summary>
    Ty ListFor(int i, Ty item, ref BuiltinArgs b)
    {
        if (b.tys[i].Kind != K.EmptyList) return NeedList(i, ref b);
        if (item.IsUnsure)
            throw new VelberexError(b.c.Args[i].Line, "I can't tell what kind of thing that is, so the empty list can't learn its kind from it.");
        var v = VarOf(i, ref b) ?? throw new VelberexError(b.c.Line, "Give the list a name first (Student xs = []), then ask about it.");
        if (v.Ty.Kind != K.List) v.Ty = ListOf(item);
        return v.Ty;
    }

    /// <summary>A dictionary, or an empty one whose kind is not known yet.</summary>
    Ty DictArg(int i, ref BuiltinArgs b)
    {
        if (b.tys[i].Kind != K.Dict && b.tys[i].Kind != K.EmptyDict)
            throw Bad(i, "a dictionary", ref b);
        return b.tys[i];
    }

    /// <summary>The thing being handed on has to fit the kind of thing a box holds (3 in a decimal box is 3.0).</summary>
    void NeedItem(Ty item, int i, Reg r, ref BuiltinArgs b)
    {
        if (!Fits(item, b.tys[i], out bool toDec))
            throw new VelberexError(b.c.Args[i].Line, $"That holds {Plural(item)}, so Velberex.{b.n} wants {Name(item)} here, but you gave {Name(b.tys[i])}.");
        if (toDec) ToDec(r);
    }

    Ty GenBuiltin(BuiltinCall c)
    {
        var b = new BuiltinArgs { c = c, n = c.Name };

        int want = Arity[b.n];
        if (b.c.Args.Count != want)
            throw new VelberexError(b.c.Line, $"Velberex.{b.n} needs {want} {(want == 1 ? "answer" : "answers")} but you gave {b.c.Args.Count}.");

        b.tys = new Ty[want];
        int i = 0;
        for (; i < want; i++)
        {
            b.tys[i] = GenExpr(b.c.Args[i]);
            if (i < want - 1) a.Push(Reg.RAX);
        }
        // Arguments end up in rax, rcx and rdx in order, which is the convention every runtime
        // helper here expects.
        if (want == 2) { a.Mov(Reg.RCX, Reg.RAX); a.Pop(Reg.RAX); }
        else if (want == 3) { a.Mov(Reg.RDX, Reg.RAX); a.Pop(Reg.RCX); a.Pop(Reg.RAX); }

        switch (b.n)
        {
            // ---- maths ------------------------------------------------------
            case "Pi":
                a.MovImm(Reg.RAX, BitConverter.DoubleToInt64Bits(Math.PI));
                return Ty.Dec;
            case "Random":
                a.Call(rt.RandomDec);
                return Ty.Dec;
            case "ListenDecimal":
                a.Call(rt.ListenDecimal);
                return Ty.Dec;
            // ---- words ------------------------------------------------------
            case "Length":
                if (b.tys[0].Kind is not (K.Str or K.List or K.Dict or K.EmptyList or K.EmptyDict)) throw Bad(0, "words, a list or a dictionary", ref b);
                // Words, lists and dictionaries all keep their count at offset 0, so an empty one
                // gives 0 without a call.
                a.Load(Reg.RAX, Reg.RAX, 0);             // all three say how many from [0]
                return Ty.Int;
            case "Upper":
                NeedWords(0, ref b); a.Call(rt.StrUpper); return Ty.Str;
            case "Lower":
                NeedWords(0, ref b); a.Call(rt.StrLower); return Ty.Str;
            case "Trim":
                NeedWords(0, ref b); a.Call(rt.StrTrim); return Ty.Str;
            case "Part":
                NeedWords(0, ref b); NeedWhole(1, ref b); NeedWhole(2, ref b);
                a.Call(rt.StrPart); return Ty.Str;
            case "ToNumber":
                NeedWords(0, ref b); a.Call(rt.ParseInt); return Ty.Int;
            case "IsNumber":
                NeedWords(0, ref b);
                a.Call(rt.ParseInt);
                // ParseInt leaves its success flag in rdx, and that flag is the answer here.
                a.Mov(Reg.RAX, Reg.RDX);
                return Ty.Bool;
            // ---- decimals ---------------------------------------------------
            case "ToDecimal":
                NeedWords(0, ref b); a.Call(rt.ParseDec); return Ty.Dec;
            case "IsDecimal":
                NeedWords(0, ref b);
                a.Call(rt.ParseDec);
                a.Mov(Reg.RAX, Reg.RDX);
                return Ty.Bool;
            case "Find":
            case "Contains":
                if (b.tys[0].Kind == K.Str)
                {
                    NeedWords(1, ref b);
                    a.Call(rt.StrFind);
                }
                else
                {
                    // An empty list from [] learns its kind from the thing
                    // being looked for in it.
                    var t = ListFor(0, b.tys[1], ref b);
                    NeedItem(t.Elem!, 1, Reg.RCX, ref b);
                    a.LeaLabel(Reg.RDX, EqRoutine(t.Elem!));
                    a.Call(rt.ListFind);
                }
                if (b.n == "Contains")
                {
                    a.Test(Reg.RAX, Reg.RAX);            // -1 when not there
                    // The sign flag is clear exactly when the position found is not -1.
                    a.SetCc(Cc.NS);
                    return Ty.Bool;
                }
                return Ty.Int;
            case "Root":
                NeedNumber(0, Reg.RAX, ref b);
                a.Call(rt.Root); return Ty.Dec;
            case "Power":
                NeedWhole(1, ref b);
                if (b.tys[0].Kind == K.Int) { a.Call(rt.PowInt); return Ty.Int; }
                if (b.tys[0].Kind != K.Dec) throw Bad(0, "a number", ref b);
                a.Call(rt.PowDec); return Ty.Dec;
            case "Absolute":
                if (b.tys[0].Kind == K.Int)
                {
                    // This is an absolute value without a branch. The smallest 64-bit number stays
                    // negative.
                    a.Mov(Reg.RDX, Reg.RAX); a.Sar(Reg.RDX, 63);
                    a.Xor(Reg.RAX, Reg.RDX); a.Sub(Reg.RAX, Reg.RDX);
                    return Ty.Int;
                }
                if (b.tys[0].Kind != K.Dec) throw Bad(0, "a number", ref b);
                a.Btr(Reg.RAX, 63);
                return Ty.Dec;
            case "Floor": case "Round": case "Ceil":
                // A whole number is already whole, so it is returned unchanged.
                if (b.tys[0].Kind == K.Int) return Ty.Int;         // already one
                if (b.tys[0].Kind != K.Dec) throw Bad(0, "a number", ref b);
                a.Call(b.n == "Floor" ? rt.FloorDec : b.n == "Ceil" ? rt.CeilDec : rt.RoundDec);
                return Ty.Int;
            case "Fixed":
                NeedNumber(0, Reg.RAX, ref b);
                NeedWhole(1, ref b);
                a.Call(rt.FixedDec);
                return Ty.Str;
            // ---- random ----------------------------------------------------
            case "Pick":
                NeedWhole(0, ref b); NeedWhole(1, ref b);
                a.Call(rt.Pick);
                return Ty.Int;
            case "Choose":
            {
                var t = NeedList(0, ref b);
                a.Call(rt.ListChoose);
                return t.Elem!;
            }
            case "Shuffle":
                NeedList(0, ref b);
                a.Call(rt.ListShuffle);
                return Ty.Nothing;
            // ---- lists ------------------------------------------------------
            case "Add":
            {
                if (b.tys[0].Kind != K.List && b.tys[0].Kind != K.EmptyList)
                    throw Bad(0, "a list", ref b);
                var item = b.tys[1];
                if (b.tys[0].Kind == K.EmptyList)
                {
                    // An empty list can't be added to until something says what it holds.
                    if (item.IsUnsure)
                        throw new VelberexError(b.c.Line, "I can't tell what kind of thing that is. Add a real value so the list can learn its kind.");
                    // An empty list can only learn its kind through a named variable, since the
                    // kind is kept on that variable.
                    if (b.c.Args[0] is not VarRef v || Lookup(v.Name) is not { } slot)
                        throw new VelberexError(b.c.Line, "Give the list a name first (Student xs = []), then Add to it.");
                    if (slot.Ty.Kind == K.List) { NeedItem(slot.Ty.Elem!, 1, Reg.RCX, ref b); }
                    else slot.Ty = ListOf(item);
                }
                else NeedItem(b.tys[0].Elem!, 1, Reg.RCX, ref b);
                a.Call(rt.ListAdd);
                return Ty.Nothing;
            }
            case "RemoveAt":
                NeedList(0, ref b); NeedWhole(1, ref b);
                a.Call(rt.ListRemoveAt);
                return Ty.Nothing;
            case "Pop":
            {
                var t = NeedList(0, ref b);
                a.Call(rt.ListPop);
                return t.Elem!;
            }
            case "Reverse":
                NeedList(0, ref b);
                a.Call(rt.ListReverse);
                return Ty.Nothing;
            case "Sort":
            {
                var t = NeedList(0, ref b);
                if (t.Elem!.Kind is not (K.Int or K.Dec or K.Str))
                    throw new VelberexError(b.c.Line, t.Elem!.Kind == K.Rec
                        ? "You can't Sort " + Plural(t.Elem!) + " directly. Use Velberex.SortBy(list, \"fieldname\") to choose what to sort by."
                        : "You can only Sort numbers, decimals or words, not " + Plural(t.Elem!) + ".");
                a.LeaLabel(Reg.RCX, CompareFor(t.Elem!));
                a.Call(rt.ListSort);
                return Ty.Nothing;
            }
            case "SortBy":
            {
                var t = NeedList(0, ref b);
                if (t.Elem!.Kind != K.Rec)
                    throw new VelberexError(b.c.Line, "Velberex.SortBy sorts a list of Forms. For numbers, decimals or words use Velberex.Sort.");
                NeedWords(1, ref b);
                // The field name must be fixed when compiling, because each field gets its own
                // comparison routine.
                if (b.c.Args[1] is not StrLit nm)
                    throw new VelberexError(b.c.Args[1].Line, "Write the field name in quotes, like Velberex.SortBy(pupils, \"mark\").");
                var f = FieldOf(t.Elem!, nm.Raw, b.c.Args[1].Line);
                if (f.Ty.Kind is not (K.Int or K.Dec or K.Str))
                    throw new VelberexError(b.c.Args[1].Line, $"You can only sort by a number, decimal or words field, and '{f.Name}' holds {Name(f.Ty)}.");
                a.LeaLabel(Reg.RCX, FieldCompare(t.Elem!.Form!, f));
                a.Call(rt.ListSort);
                return Ty.Nothing;
            }
            case "Sum":
            {
                var t = NeedList(0, ref b);
                if (t.Elem!.Kind == K.Int) { a.Call(rt.ListSumInt); return Ty.Int; }
                if (t.Elem!.Kind == K.Dec) { a.Call(rt.ListSumDec); return Ty.Dec; }
                throw Bad(0, "a list of numbers or decimals", ref b);
            }
            case "Max": case "Min":
            {
                var t = NeedList(0, ref b);
                if (t.Elem!.Kind is not (K.Int or K.Dec or K.Str))
                    throw new VelberexError(b.c.Line, $"You can only take the {(b.n == "Max" ? "biggest" : "smallest")} of numbers, decimals or words, not {Plural(t.Elem!)}.");
                a.LeaLabel(Reg.RCX, CompareFor(t.Elem!));
                a.MovImm(Reg.RDX, b.n == "Max" ? 1 : 0);
                a.Call(rt.ListMinMax);
                return t.Elem!;
            }
            case "Join":
                if (b.tys[0].Kind != K.List || b.tys[0].Elem!.Kind != K.Str)
                    throw Bad(0, "a list of words", ref b);
                NeedWords(1, ref b);
                a.Call(rt.Join);
                return Ty.Str;
            case "Split":
                NeedWords(0, ref b); NeedWords(1, ref b);
                a.Call(rt.Split);
                return ListOf(Ty.Str);
            // ---- dictionaries ----------------------------------------------
            case "Has":
                DictArg(0, ref b); NeedWords(1, ref b);
                a.Call(rt.DictFind);
                a.Test(Reg.RAX, Reg.RAX);            // -1 when not there
                a.SetCc(Cc.NS);
                return Ty.Bool;
            case "GetOr":
            {
                // An empty dictionary learns its kind from the value to put
                // back when the key isn't there.
                NeedWords(1, ref b);
                var t = DictArg(0, ref b);
                if (t.Kind == K.EmptyDict)
                {
                    if (b.tys[2].IsUnsure)
                        throw new VelberexError(b.c.Args[2].Line, "I can't tell what kind of thing that is, so the dictionary can't learn its kind from it.");
                    var v = VarOf(0, ref b) ?? throw new VelberexError(b.c.Line, "Give the dictionary a name first (Student d = {}), then ask about it.");
                    if (v.Ty.Kind != K.Dict) v.Ty = DictOf(b.tys[2]);   // the same box, named at last
                    t = v.Ty;
                }
                NeedItem(t.Elem!, 2, Reg.RDX, ref b);         // the one that fell through
                a.Call(rt.DictGetOr);
                return t.Elem!;
            }
            case "Remove":
                DictArg(0, ref b); NeedWords(1, ref b);
                a.Call(rt.DictRemove);
                return Ty.Nothing;
            case "Keys":
                DictArg(0, ref b);
                a.Call(rt.DictKeys);
                return ListOf(Ty.Str);
            case "Values":
            {
                var t = NeedDict(0, ref b);
                a.Call(rt.DictValues);
                return ListOf(t.Elem!);
            }
            case "Copy":
            {
                var t = b.tys[0];
                if (t.Kind == K.List) a.Call(rt.ListCopy);
                else if (t.Kind == K.Dict) a.Call(rt.DictCopy);
                else if (t.Kind == K.Rec)
                {
                    // Its own fields, not a pointer to them: a field that is a
                    // list still belongs to whoever owns that list.
                    var empty = new Label();
                    int n = t.Form!.Fields.Count;
                    a.Test(Reg.RAX, Reg.RAX); a.Jcc(Cc.E, empty);  // copying Nobody is still Nobody
                    a.Push(Reg.RAX);
                    a.MovImm(Reg.RDX, 8 * n);
                    a.Call(rt.AllocRaw);
                    a.Mov(Reg.RDI, Reg.RAX);
                    a.Pop(Reg.RSI);
                    a.MovImm(Reg.RCX, n);            // one field per 8 bytes, same shape, same offsets
                    // This copies n fields of 8 bytes. Containers inside are shared, not copied.
                    a.Raw(0xF3, 0x48, 0xA5);         // rep movsq
                    a.Bind(empty);
                }
                else if (t.IsUnsure) throw Bad(0, "something with a type", ref b);
                return t;
            }
            case "Same":
            {
                // Whether two names point at the very same thing, not just
                // at two that look alike.
                var t = Unify(b.tys[0], b.tys[1]);
                // Same compares pointers, so it is only allowed for kinds that are held by
                // pointer.
                if (t == null || (!t.IsContainer && t.Kind != K.Str))
                    throw new VelberexError(b.c.Line, "Velberex.Same checks whether two names point at the very same list, dictionary or Form.");
                a.Cmp(Reg.RAX, Reg.RCX);
                a.SetCc(Cc.E);
                return Ty.Bool;
            }
            default:
                throw new VelberexError(b.c.Line, "Velberex doesn't know how to do '" + b.n + "'.");
        }
    }

    static string Unescape(string raw, int line)
    {
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < raw.Length; i++)
        {
            if (raw[i] != '\\') { sb.Append(raw[i]); continue; }
            // A backslash at the very end of raw makes raw[i] fall outside the string.
            i++;
            sb.Append(raw[i] switch
            {
                'n' => '\n', 't' => '\t', '"' => '"', '\\' => '\\',
                _ => throw new VelberexError(line, $"Velberex doesn't know the escape '\\{raw[i]}'."),
            });
        }
        return sb.ToString();
    }
}
