/*
 * Statement node that stores the result of an expression under a name and keeps the source line it
 * came from.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

public record Assignment (
int Line,
string Name,
Expr Value)
: Stmt (Line) {

} // type Assignment
