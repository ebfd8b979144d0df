namespace Lorlevio
{
    // prints Value, optionally followed by a newline
    public record Output(int Line, Expr Value, bool Newline) : Stmt(Line);
}
