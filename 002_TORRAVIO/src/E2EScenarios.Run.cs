using System.Reflection;
using System.Threading.Tasks;

namespace TORRAVIO;

internal static partial class E2EScenarios
{
    /// <summary>
    /// Runs the scenario named on the command line (--e2e &lt;scenario&gt;): the parameterless
    /// scenario method of that name, in any case.
    /// </summary>
    internal static Task Run(string scenario)
    {
        MethodInfo m = typeof(E2EScenarios).GetMethod(scenario,
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase, Type.EmptyTypes);
        if (m == null || !typeof(Task).IsAssignableFrom(m.ReturnType))
            throw new ArgumentException("There is no E2E scenario named '" + scenario + "'.");
        return (Task)m.Invoke(null, null);
    }
}
