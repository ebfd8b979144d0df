namespace Lorlevio
{
    // an expression used as a statement (procedure call, side-effecting expr)
    public record ExprStmt(int Line, Expr Value) : Stmt(Line);
}
