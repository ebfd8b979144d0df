/*
 * Expression node for a call by name with ordered argument expressions. It shares BuiltinCall's
 * shape but is a different type.
 */
namespace Lorlevio;
using System.Collections.Generic;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

/// <summary>
/// Two equal-looking Calls are equal only if they share the same Args list instance.
/// </summary>
public record Call (
int Line,
string Name,
List<Expr> Args)
: Expr (Line) {

} // type Call
