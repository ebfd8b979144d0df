using System.Collections.Generic;

namespace Lorlevio
{
    // repeats Body while Cond holds
    public record While(int Line, Expr Cond, List<Stmt> Body) : Stmt(Line);
}
