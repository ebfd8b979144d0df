/*
 * Recursive type description: a name plus an optional element TypeSpec, which is null when there
 * is none.
 */
using Lorlevio;

namespace Lorlevio
{
    public record TypeSpec(string Name, TypeSpec? Elem);
}
