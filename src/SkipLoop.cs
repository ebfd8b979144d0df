namespace Lorlevio
{
    // continue
    public record SkipLoop(int Line) : Stmt(Line);
}
