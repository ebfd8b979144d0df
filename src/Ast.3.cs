namespace Lorlevio;

// the shape of a Form field's value: `words`, `list of numbers`, `dictionary of words to numbers`, or a Form by name
public record TypeSpec(string Basic, TypeSpec? Elem, string? ArgType = null, string? RetType = null);

/// <summary>Every node carries the line it came from, so a crash can point at the right line of the script.</summary>
public abstract record Node;

// ---------------- expressions ----------------

public abstract record Expr(int Line) : Node;
/// <summary>
/// Every record passes L up to Line, so a node's Line is always the line given at construction.
/// </summary>
public record NumLit(int L, long Value) : Expr(L);
public record DecLit(int L, double Value) : Expr(L);                  // a decimal number - only in the maths lessons
public record StrLit(int L, string Value) : Expr(L);
public record BoolLit(int L, bool Value) : Expr(L);                  // Correct / Wrong
public record ListLit(int L, List<Expr> Items) : Expr(L);            // [1, 2, 3]
/// <summary>
/// Pairs keep source order, and duplicate keys stay as separate pairs.
/// </summary>
public record DictLit(int L, List<(Expr Key, Expr Val)> Pairs) : Expr(L);  // { "a": 1, "b": 2 } - key/value couples
public record NobodyLit(int L) : Expr(L);                            // Nobody
public record VarRef(int L, string Name) : Expr(L);
public record Unary(int L, string Op, Expr E) : Expr(L);             // "-" or "!"
public record Binary(int L, string Op, Expr A, Expr B) : Expr(L);    // + - * / % == != < > <= >= && ||
/// <summary>
/// The Name is held raw; it is not resolved against the known lessons at parse time.
/// </summary>
public record Call(int L, string Name, List<Expr> Args) : Expr(L);   // user lesson call
public record IndexExpr(int L, Expr Target, Expr Index) : Expr(L);   // grid[2]
public record FieldExpr(int L, Expr Target, string Name) : Expr(L);  // john.marks
public record BuiltinCall(int L, string Name, List<Expr> Args) : Expr(L); // Velberex.Length(x) etc.
public record ListenExpr(int L, bool Number) : Expr(L);              // Velberex.Listen() / Velberex.ListenNumber()

// ---------------- statements ----------------

public abstract record Stmt(int Line) : Node;
public record Decl(int L, string Name, Expr Value) : Stmt(L);            // Student x = ...
public record Assignment(int L, string Name, Expr Value) : Stmt(L);      // x = ...
/// <summary>
/// Else is null when there is no Detention. An else-if is a one-item list holding another If.
/// </summary>
public record If(int L, Expr Cond, List<Stmt> Then, List<Stmt>? Else) : Stmt(L);
public record While(int L, Expr Cond, List<Stmt> Body) : Stmt(L);              // UntilTheBell
/// <summary>
/// Start and End are expressions, so they may be any value. The parser does not check their order.
/// </summary>
public record HomeworkLoop(int L, string Var, Expr Start, Expr End, List<Stmt> Body) : Stmt(L);  // Homework(i from 1 to 10)
public record EachLoop(int L, string Var, Expr Coll, List<Stmt> Body) : Stmt(L);                 // Homework(item in list)
public record LeaveLoop(int L) : Stmt(L);
public record SkipLoop(int L) : Stmt(L);
public record HandIn(int L, Expr Value) : Stmt(L);                   // Hand this in!
/// <summary>
/// Loud is true for VelberexOutput and false for Say.
/// </summary>
public record Output(int L, Expr Value, bool Loud) : Stmt(L);        // VelberexOutput / Say
public record ExprStmt(int L, Expr E) : Stmt(L);                     // a call used on its own
/// <summary>
/// Built only from a parsed IndexExpr target, so Target is the indexed collection expression.
/// </summary>
public record IndexAssign(int L, Expr Target, Expr Index, Expr Value) : Stmt(L);
public record FieldAssign(int L, Expr Target, string Name, Expr Value) : Stmt(L);

// ---------------- top level ----------------

// a Form field: a name and the shape of its value (`words`, `list of numbers`, or a Form by name)
public record FieldDef(string Name, TypeSpec Type);
public record FormDef(int L, string Name, List<FieldDef> Fields);
public record LessonDef(int L, string Name, List<string> Params, List<Stmt> Body);  // a lesson: its name, its parameter names and its body
/// <summary>
/// Body holds the loose top-level statements in source order, apart from the Forms and Lessons.
/// </summary>
public record VelberexProgram(List<FormDef> Forms, List<LessonDef> Lessons, List<Stmt> Body);
