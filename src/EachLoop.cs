using System.Collections.Generic;

namespace Lorlevio
{
    // iterates Var over the items of List
    public record EachLoop(int Line, string Var, Expr List, List<Stmt> Body) : Stmt(Line);
}
