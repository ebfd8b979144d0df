/*
 * Immutable record pairing a field's name with its TypeSpec; records compare by value.
 */
using System;
using Lorlevio;

namespace Lorlevio
{
    public record FieldDef(string Name, TypeSpec Type);
}
