using System.Collections.Generic;

namespace Lorlevio
{
    // counts Var from From to To
    public record HomeworkLoop(int Line, string Var, Expr From, Expr To, List<Stmt> Body) : Stmt(Line);
}
