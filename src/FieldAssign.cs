/*
 * Statement node that stores Value under Name on the result of the Target expression. All parts
 * stay as unevaluated expressions.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

public record FieldAssign (
int Line,
Expr Target,
string Name,
Expr Value)
: Stmt (Line) {

} // type FieldAssign
