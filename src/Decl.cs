/*
 * Statement node that brings in a name with an initializing expression. Its shape matches
 * Assignment, and code can tell the two apart by type.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

public record Decl (
int Line,
string Name,
Expr Init)
: Stmt (Line) {

} // type Decl
