using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace MelsaNex.ModCore.Tools;

/// <summary>
/// Reflection for working against the game's managed surface: calling members
/// by name, reading and writing fields and properties up the base-type chain,
/// and wrapping native pointers in their managed types.
/// </summary>
public static class Reflect
{
    /// <summary>Public and non-public, own members only — the walks below
    /// climb the base types themselves.</summary>
    private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic
        | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;

    /// <summary>
    /// Member lookup, once per (type, name, arity).
    /// </summary>
    private static readonly Dictionary<(Type, string, int), MethodInfo> Cache = new();

    public static object Call(object target, string method, params object[] args)
    {
        if (target == null) return null;
        args ??= Array.Empty<object>();
        var type = target.GetType();
        var key = (type, method, args.Length);
        MethodInfo m;
        // The cache is shared across threads, so lookups and inserts happen under the lock.
        lock (Cache)
            if (!Cache.TryGetValue(key, out m))
            {
                // An arity-only match, climbing the chain with DeclaredOnly at every step.
                for (var level = type; level != null && m == null; level = level.BaseType)
                    foreach (var c in level.GetMethods(Flags))
                        if (c.Name == method && c.GetParameters().Length == args.Length) { m = c; break; }
                // A miss is cached as null too, so a missing method throws on every call without
                // another search.
                Cache[key] = m;
            }
        if (m == null) throw new MissingMethodException(type.FullName, method);
        var ps = m.GetParameters();
        for (var i = 0; i < ps.Length && i < args.Length; i++)
        {
            // Enum-typed parameters accept their underlying integer.
            if (args[i] is int n && ps[i].ParameterType.IsEnum)
            {
                // Cloned so the caller's array is never modified.
                args = (object[])args.Clone();
                args[i] = Enum.ToObject(ps[i].ParameterType, n);
            }
        }
        try { return m.Invoke(target, args); }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            // Rethrows the method's own exception with its stack trace. The throw below only
            // satisfies the compiler.
            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            throw;
        }
    }

    public static bool TryGetMember(object target, string name, out object value)
    {
        value = null;
        if (target == null) return false;
        // Any exception, such as a throwing getter or an ambiguous name, ends as false.
        try
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                // At each level a readable property beats a field of the same name. The first
                // level with a match wins.
                var property = type.GetProperty(name, Flags);
                if (property != null && property.CanRead)
                {
                    value = property.GetValue(target);
                    return true;
                }
                var field = type.GetField(name, Flags);
                if (field != null) { value = field.GetValue(target); return true; }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// The same walk, writing.
    /// </summary>
    public static bool TrySetMember(object target, string name, object value)
    {
        if (target == null) return false;
        try
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var property = type.GetProperty(name, Flags);
                // A value of the wrong type throws and the call returns false.
                if (property != null && property.CanWrite) { property.SetValue(target, value); return true; }
                var field = type.GetField(name, Flags);
                if (field != null) { field.SetValue(target, value); return true; }
            }
        }
        catch (Exception)
        {
        }
        return false;
    }

    /// <summary>
    /// A zero-argument STATIC method, looked up by name on the type and its
    /// base types; the first level holding one wins.
    /// </summary>
    public static object CallStatic(Type type, string method)
    {
        for (var level = type; level != null; level = level.BaseType)
            foreach (var m in level.GetMethods(Flags))
                if (m.Name == method && m.IsStatic && m.GetParameters().Length == 0)
                    try { return m.Invoke(null, null); }
                    catch (TargetInvocationException ex) when (ex.InnerException != null)
                    {
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        throw;
                    }
        return null;
    }

    /// <summary>
    /// A native pointer as a managed object, by constructing the type over the
    /// pointer. Null for a null pointer or type.
    /// </summary>
    public static object Wrap(System.Type type, IntPtr pointer)
    {
        if (pointer == IntPtr.Zero || type == null) return null;
        // Needs a constructor taking a single IntPtr, as injected types like MotionDriver have.
        // Otherwise Activator throws.
        return Activator.CreateInstance(type, pointer);
    }
}
