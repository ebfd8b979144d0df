namespace Lorlevio
{
    // break
    public record LeaveLoop(int Line) : Stmt(Line);
}
