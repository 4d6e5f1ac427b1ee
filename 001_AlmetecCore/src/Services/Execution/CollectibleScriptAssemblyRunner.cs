/*
 * Runs a compiled script in a collectible AssemblyLoadContext and unloads it afterwards. The bytes
 * are loaded into a new context, AlmetecScript.Script is created through its parameterless
 * constructor, and its public instance Run method taking TArgument is invoked with the argument.
 * Unload is called in a finally block, so it is requested even when loading or the script throws.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace Almetec.Core.Services.Execution;

public static class CollectibleScriptAssemblyRunner
{
    public static void Run<TArgument>(byte[] assemblyBytes, TArgument argument)
    {
        ScriptAssemblyLoadContext loadContext = new();
        RunAndUnload(loadContext, assemblyBytes, argument);
    }

    /// <summary>
    /// Not inlined, so the load context local lives only in this frame. After it returns, the
    /// caller can force garbage collection and watch the weak reference to see whether the context
    /// was actually collected.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void RunForUnloadVerification<TArgument>(
        byte[] assemblyBytes,
        TArgument argument,
        out WeakReference loadContextReference)
    {
        ScriptAssemblyLoadContext loadContext = new();
        loadContextReference = new WeakReference(loadContext, trackResurrection: true);
        RunAndUnload(loadContext, assemblyBytes, argument);
    }

    private static void RunAndUnload<TArgument>(
        ScriptAssemblyLoadContext loadContext,
        byte[] assemblyBytes,
        TArgument argument)
    {
        try
        {
            RunCore(loadContext, assemblyBytes, argument);
        }
        finally
        {
            loadContext.Unload();
        }
    }

    private static void RunCore<TArgument>(AssemblyLoadContext loadContext, byte[] assemblyBytes, TArgument argument)
    {
        using MemoryStream stream = new(assemblyBytes, writable: false);
        Assembly assembly = loadContext.LoadFromStream(stream);
        Type type = assembly.GetType("AlmetecScript.Script")
            ?? throw new InvalidOperationException("Missing 'AlmetecScript.Script' class.");
        MethodInfo method = type.GetMethod("Run", BindingFlags.Public | BindingFlags.Instance, [typeof(TArgument)])
            ?? throw new InvalidOperationException("Missing 'Run' method in Script class.");

        object instance = Activator.CreateInstance(type)
            ?? throw new InvalidOperationException("Failed to create 'AlmetecScript.Script' instance.");
        method.Invoke(instance, [argument]);
    }

    private sealed class ScriptAssemblyLoadContext()
        : AssemblyLoadContext(name: "AlmetecScript", isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            // A dependency first resolves to an already loaded assembly from a non-collectible
            // context with a matching name, and otherwise loads through the default context. This
            // way the script binds to the host's types instead of loading its own copies.
            return AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(assembly =>
                {
                    AssemblyLoadContext? loadContext = GetLoadContext(assembly);
                    return loadContext is { IsCollectible: false } &&
                        AssemblyName.ReferenceMatchesDefinition(assemblyName, assembly.GetName());
                })
                ?? AssemblyLoadContext.Default.LoadFromAssemblyName(assemblyName);
        }
    }
}
