/*
 * Expression node that holds only its source line and one boolean flag, Number, with no
 * sub-expressions.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

public record ListenExpr (
int Line,
bool Number)
: Expr (Line) {

} // type ListenExpr
