// Stand-in for MonoMod.RuntimeDetour: Hook and NativeDetour register in DetourTable, which the detourable stand-in
// methods consult first.
using System;
using System.Reflection;

namespace MonoMod.RuntimeDetour
{
    public struct NativeDetourConfig
    {
        public bool ManualApply;
    }

    /// <summary>
    /// Here a hook only takes effect on methods that call DetourTable.TryRun first. The real Hook
    /// rewrites the target method itself, so every caller is redirected.
    /// </summary>
    public class Hook : IDisposable
    {
        readonly Entry entry;

        public Hook(MethodBase from, Delegate to) : this(from, to.Method, to.Target, to) { }

        Hook(MethodBase from, MethodInfo to, object target, Delegate handler)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            entry = new Entry { Target = from, To = to, Instance = target, Handler = handler };
            Apply();
        }

        public void Apply() => DetourTable.Add(entry);
        public void Undo() => DetourTable.Remove(entry);
        public void Dispose() => Undo();

        sealed class Entry : DetourTable.Entry
        {
            internal MethodInfo To;
            internal object Instance;
            internal Delegate Handler;
            Delegate original;

            internal override object Run(object self, object[] args)
            {
                ParameterInfo[] parameters = Handler != null ? Handler.GetType().GetMethod("Invoke").GetParameters() : To.GetParameters();
                int own = args.Length + (Target.IsStatic ? 0 : 1);
                bool withOriginal = parameters.Length == own + 1 && typeof(Delegate).IsAssignableFrom(parameters[0].ParameterType);
                var values = new object[parameters.Length];
                int at = 0;
                if (withOriginal) values[at++] = original ?? (original = DetourTable.MakeOriginal(parameters[0].ParameterType, this));
                if (!Target.IsStatic && at < values.Length) values[at++] = self;
                for (int i = 0; i < args.Length && at < values.Length; i++) values[at++] = args[i];
                return Handler != null ? DetourTable.Invoke(Handler, values) : DetourTable.Invoke(To, Instance, values);
            }
        }
    }

    public class NativeDetour : IDisposable
    {
        readonly Entry entry;


        public NativeDetour(MethodBase from, MethodBase to, NativeDetourConfig config)
        {
            if (from == null) throw new ArgumentNullException(nameof(from));
            if (to == null) throw new ArgumentNullException(nameof(to));
            entry = new Entry { Target = from, To = to };
            if (!config.ManualApply) Apply();
        }

        public void Apply() => DetourTable.Add(entry);
        public void Undo() => DetourTable.Remove(entry);
        public void Free() => Undo();
        public void Dispose() => Undo();

        // A delegate that runs the original body of the detoured method, whether or not this detour is applied.
        public T GenerateTrampoline<T>() where T : Delegate => (T)DetourTable.MakeOriginal(typeof(T), entry);

        sealed class Entry : DetourTable.Entry
        {
            internal MethodBase To;

            internal override object Run(object self, object[] args)
            {
                if (!To.IsStatic) return DetourTable.Invoke(To, self, args);
                if (Target.IsStatic) return DetourTable.Invoke(To, null, args);
                var values = new object[args.Length + 1];
                values[0] = self;
                Array.Copy(args, 0, values, 1, args.Length);
                return DetourTable.Invoke(To, null, values);
            }
        }
    }
}
