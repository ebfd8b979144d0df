using System.Collections.Generic;

namespace Lorlevio
{
    // if ... then ... else ... — else is null when absent
    public record If(int Line, Expr Cond, List<Stmt> Then, List<Stmt>? Else) : Stmt(Line);
}
