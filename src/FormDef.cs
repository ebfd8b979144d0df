/*
 * Record holding a form's source line, its name and its ordered list of FieldDef entries.
 */
using System.Collections.Generic;
using Lorlevio;

namespace Lorlevio
{
    public record FormDef(int Line, string Name, List<FieldDef> Fields);
}
