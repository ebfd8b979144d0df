/*
 * Expression node that names a call target and holds ordered argument expressions. It has the same
 * shape as Call but is a separate type.
 */
namespace Lorlevio;
using System.Collections.Generic;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

/// <summary>
/// Record equality checks Args by list reference, not by the list's contents.
/// </summary>
public record BuiltinCall (
int Line,
string Name,
List<Expr> Args)
: Expr (Line) {

} // type BuiltinCall
