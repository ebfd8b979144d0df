namespace Lorlevio
{
    // return <expr>
    public record HandIn(int Line, Expr Value) : Stmt(Line);
}
