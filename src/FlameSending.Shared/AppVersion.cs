/*
 * Gives the assembly's informational version with any '+' suffix removed, or 0.0.0 when the
 * attribute is missing.
 */
using System.Reflection;

namespace FlameSending.Shared;

public static class AppVersion
{
    public static string Current =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
        .InformationalVersion.Split('+')[0] ?? "0.0.0";
}
