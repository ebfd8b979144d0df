/*
 * Record holding a lesson's source line, its name, its parameter names as plain strings, and its
 * statement body.
 */
using System.Collections.Generic;
using Lorlevio;

namespace Lorlevio
{
    public record LessonDef(int Line, string Name, List<string> Params, List<Stmt> Body);
}
