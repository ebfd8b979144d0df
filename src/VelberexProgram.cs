/*
 * Root record holding the lists of forms and lessons and the top-level Main statements.
 */
using System.Collections.Generic;
using Lorlevio;

namespace Lorlevio
{
    public record VelberexProgram(List<FormDef> Forms, List<LessonDef> Lessons, List<Stmt> Main);
}
