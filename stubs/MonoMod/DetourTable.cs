// Stand-in for MonoMod.RuntimeDetour: in this host a detour is an entry in a table that the detourable stand-in
// methods consult first (see Hook and NativeDetour).
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace MonoMod.RuntimeDetour
{
    internal static class DetourTable
    {
        // One detour standing on a method: Hook or NativeDetour.
        internal abstract class Entry
        {
            internal MethodBase Target;
            internal abstract object Run(object self, object[] args);
        }

        static readonly object gate = new object();
        static readonly Dictionary<(RuntimeMethodHandle, Type), List<Entry>> chains = new Dictionary<(RuntimeMethodHandle, Type), List<Entry>>();
        // Position in the chain the next call of a method should run; set by an "orig" call, taken by TryRun.
        [ThreadStatic] static Dictionary<(RuntimeMethodHandle, Type), int> pending;

        static (RuntimeMethodHandle, Type) Key(MethodBase m) => (m.MethodHandle, m.DeclaringType);

        internal static void Add(Entry e)
        {
            lock (gate)
            {
                if (!chains.TryGetValue(Key(e.Target), out List<Entry> list)) chains[Key(e.Target)] = list = new List<Entry>();
                if (!list.Contains(e)) list.Add(e);
            }
        }

        internal static void Remove(Entry e)
        {
            lock (gate)
            {
                if (chains.TryGetValue(Key(e.Target), out List<Entry> list)) list.Remove(e);
            }
        }

        /// <summary>
        /// Called first by every detourable stand-in method, e.g.
        /// <c>if (DetourTable.TryRun(MethodBase.GetCurrentMethod(), this, new object[] { name }, out object r)) return (bool)r;</c>
        /// When a hook or an applied detour stands on <paramref name="method"/>, runs it and returns true with its result.
        /// </summary>
        internal static bool TryRun(MethodBase method, object self, object[] args, out object result)
        {
            result = null;
            if (method == null) return false;
            var key = Key(method);
            int position = int.MaxValue;
            if (pending != null && pending.TryGetValue(key, out int p)) { position = p; pending.Remove(key); }
            Entry entry;
            lock (gate)
            {
                if (!chains.TryGetValue(key, out List<Entry> list) || list.Count == 0) return false;
                position = Math.Min(position, list.Count - 1);
                if (position < 0) return false;
                entry = list[position];
            }
            result = entry.Run(self, args ?? new object[0]);
            return true;
        }

        // Runs what stands below `entry` on its method (the next detour, else the stand-in's own body).
        internal static object CallBelow(Entry entry, object self, object[] args)
        {
            var key = Key(entry.Target);
            int below;
            lock (gate) below = chains.TryGetValue(key, out List<Entry> list) ? list.IndexOf(entry) - 1 : -1;
            if (pending == null) pending = new Dictionary<(RuntimeMethodHandle, Type), int>();
            pending[key] = below;
            try
            {
                return Invoke(entry.Target, self, args);
            }
            finally
            {
                pending.Remove(key);
            }
        }

        internal static object Invoke(MethodBase method, object self, object[] args)
        {
            try
            {
                return method.Invoke(self, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        internal static object Invoke(Delegate d, object[] args)
        {
            try
            {
                return d.DynamicInvoke(args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Builds a delegate of `type` whose parameters are (self, args...) for an instance target or (args...) for a
        // static one and that runs what stands below `entry`.
        internal static Delegate MakeOriginal(Type type, Entry entry)
        {
            MethodInfo invoke = type.GetMethod("Invoke");
            ParameterExpression[] parameters = Array.ConvertAll(invoke.GetParameters(), p => Expression.Parameter(p.ParameterType, p.Name));
            var call = new OriginalCall { Entry = entry };
            Expression body = Expression.Call(Expression.Constant(call), typeof(OriginalCall).GetMethod(nameof(OriginalCall.Call)),
                Expression.NewArrayInit(typeof(object), Array.ConvertAll(parameters, p => (Expression)Expression.Convert(p, typeof(object)))));
            if (invoke.ReturnType == typeof(void)) body = Expression.Block(typeof(void), body);
            else if (invoke.ReturnType != typeof(object)) body = Expression.Convert(body, invoke.ReturnType);
            return Expression.Lambda(type, body, parameters).Compile();
        }

        sealed class OriginalCall
        {
            public Entry Entry;

            public object Call(object[] values)
            {
                if (Entry.Target.IsStatic || values.Length == 0) return CallBelow(Entry, null, values);
                var args = new object[values.Length - 1];
                Array.Copy(values, 1, args, 0, args.Length);
                return CallBelow(Entry, values[0], args);
            }
        }
    }
}
