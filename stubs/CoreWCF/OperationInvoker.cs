// Stands in for CoreWCF (not served by NuGet): pre-built operation invokers and the registry the
// dispatcher takes them from.
using System.Collections.Concurrent;
using System.Reflection;

namespace CoreWCF.Dispatcher;

/// <summary>Calls one operation on the service instance with its inputs in parameter order.</summary>
public interface IOperationInvoker
{
    object[] AllocateInputs();

    ValueTask<(object?, object[])> InvokeAsync(object instance, object[] inputs);
}

/// <summary>Invokers by operation key, <c>{contract full name}.{method}({parameter types})</c> with C# keywords
/// for the built-in types, e.g. <c>Ns.IContract.Run(System.Guid, string)</c>. An operation without one is
/// invoked by reflection.</summary>
public static class DispatchOperationRuntimeHelpers
{
    private static readonly ConcurrentDictionary<string, IOperationInvoker> s_invokers = new();
    private static readonly Dictionary<Type, string> s_keywords = new()
    {
        [typeof(string)] = "string", [typeof(int)] = "int", [typeof(long)] = "long", [typeof(bool)] = "bool"
    };

    public static void RegisterOperationInvoker(string key, IOperationInvoker invoker) => s_invokers[key] = invoker;

    internal static IOperationInvoker? GetOperationInvoker(MethodInfo method) =>
        s_invokers.GetValueOrDefault($"{method.DeclaringType!.FullName}.{method.Name}({string.Join(", ", method.GetParameters().Select(p => TypeName(p.ParameterType)))})");

    private static string TypeName(Type type) =>
        type.IsArray ? TypeName(type.GetElementType()!) + "[]" : s_keywords.GetValueOrDefault(type) ?? type.FullName!;
}
