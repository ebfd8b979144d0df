namespace Lorlevio;

/// <summary>
/// Every node keeps the source line it came from.
/// </summary>
public abstract record Expr(int Line);
public record NumLit(int Line, long Value) : Expr(Line);
public record DecLit(int Line, double Value) : Expr(Line);
public record NobodyLit(int Line) : Expr(Line);
