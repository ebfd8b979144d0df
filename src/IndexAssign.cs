/*
 * Statement node that stores Value at position Index within the result of Target. All three parts
 * are unevaluated expressions.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

public record IndexAssign (
int Line,
Expr Target,
Expr Index,
Expr Value)
: Stmt (Line) {

} // type IndexAssign
