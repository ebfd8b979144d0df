/*
 * Common base for statement nodes, holding the source line that each derived record passes up.
 */
namespace Lorlevio;

#pragma warning disable IDE0020  // use pattern matching
#pragma warning disable IDE1006  // naming styles (for record property names)
#pragma warning disable CA1707  // identifiers should not contain underscores
#pragma warning disable CA1716  // identifiers should not match keywords

/// <summary>
/// Abstract, so only derived statement records are created.
/// </summary>
public abstract record Stmt (int Line)
{
} // type Stmt
