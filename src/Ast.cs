/*
 * Immutable expression records for the syntax tree, each carrying its source line for error
 * messages; being records, two nodes with equal fields compare equal.
 */
namespace Lorlevio;

public abstract record Expr(int Line);
public record NumLit(int Line, long Value) : Expr(Line);
public record DecLit(int Line, double Value) : Expr(Line);
public record NobodyLit(int Line) : Expr(Line);

// ---------- Expressions (carry a Line for error messages) ----------
public record DictLit(int Line, List<(Expr Key, Expr Value)> Pairs) : Expr(Line);
public record FieldExpr(int Line, Expr Target, string Name) : Expr(Line);
public record ListLit(int Line, List<Expr> Items) : Expr(Line);
public record IndexExpr(int Line, Expr Target, Expr Index) : Expr(Line);
public record StrLit(int Line, string Raw) : Expr(Line);
public record BoolLit(int Line, bool Value) : Expr(Line);
public record VarRef(int Line, string Name) : Expr(Line);
public record Binary(int Line, string Op, Expr Left, Expr Right) : Expr(Line);
public record Unary(int Line, string Op, Expr Operand) : Expr(Line);
