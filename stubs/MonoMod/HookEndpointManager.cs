// Stand-in for MonoMod's HookEndpointManager, which the hook assembly's On.* and IL.* events call:
// On hooks run as a chain from a Harmony prefix; IL hooks rewrite the method's body, read afresh
// from its assembly file with Mono.Cecil, and put it in place with a Harmony transpiler.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Mono.Cecil;
using MonoMod.Cil;

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
        sealed class Hooks
        {
            public MethodBase Method;
            public readonly List<Delegate> On = new List<Delegate>();
            public readonly List<ILContext.Manipulator> IL = new List<ILContext.Manipulator>();
            // The manipulated body that the transpiler emits; null while the method is unchanged.
            public ILContext Body;
        }

        static readonly Harmony harmony = new Harmony("MonoMod.StandIn");
        static readonly Dictionary<(Module, int), Hooks> hooks = new Dictionary<(Module, int), Hooks>();
        static readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
        static readonly DefaultAssemblyResolver resolver = new DefaultAssemblyResolver();
        static readonly Dictionary<Type, Func<Func<object[], object>, Delegate>> origFactories =
            new Dictionary<Type, Func<Func<object[], object>, Delegate>>();
        // Set by the innermost orig while it re-enters the method, so the prefix lets that one call
        // through to the (possibly IL-hooked) body.
        [ThreadStatic] static Hooks passThrough;

        static HookEndpointManager() => resolver.AddSearchDirectory(Path.GetDirectoryName(typeof(object).Assembly.Location));

        static Hooks Get(MethodBase method)
        {
            // Keyed by token, as Harmony hands the prefix a MethodBase of its own.
            var key = (method.Module, method.MetadataToken);
            if (!hooks.TryGetValue(key, out var h))
                hooks[key] = h = new Hooks { Method = method };
            return h;
        }

        static MethodInfo Own(string name) => typeof(HookEndpointManager).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

        static MethodInfo Prefix(MethodBase method) =>
            Own(method is MethodInfo m && m.ReturnType != typeof(void) ? nameof(PrefixResult) : nameof(PrefixVoid));

        public static void Add(MethodBase method, Delegate hook)
        {
            var h = Get(method);
            h.On.Add(hook);
            if (h.On.Count == 1)
                harmony.Patch(method, prefix: new HarmonyMethod(Prefix(method)));
        }

        public static void Remove(MethodBase method, Delegate hook)
        {
            var h = Get(method);
            int i = h.On.LastIndexOf(hook);
            if (i < 0)
                return;
            h.On.RemoveAt(i);
            if (h.On.Count == 0)
                harmony.Unpatch(method, Prefix(method));
        }

        static bool PrefixVoid(MethodBase __originalMethod, object __instance, object[] __args)
        {
            object result = null;
            return Run(__originalMethod, __instance, __args, ref result);
        }

        // __result is left alone when the call passes through: Harmony unboxes it afterwards.
        static bool PrefixResult(MethodBase __originalMethod, object __instance, object[] __args, ref object __result) =>
            Run(__originalMethod, __instance, __args, ref __result);

        static bool Run(MethodBase method, object instance, object[] args, ref object result)
        {
            var h = Get(method);
            if (passThrough == h)
            {
                // Cleared at once, so a recursive call goes through the hooks again.
                passThrough = null;
                return true;
            }
            var all = method.IsStatic ? args : Prepend(instance, args);
            result = Call(h, h.On.ToArray(), h.On.Count - 1, all);
            if (all != args)
                Array.Copy(all, 1, args, 0, args.Length);
            return false;
        }

        // Runs hook k of the chain, the last added first; its orig runs hook k-1, and the orig of the
        // first re-enters the method. args hold [self,] arguments; ref values are copied back into it.
        static object Call(Hooks h, Delegate[] chain, int k, object[] args)
        {
            try
            {
                if (k < 0)
                {
                    var rest = h.Method.IsStatic ? args : args.Skip(1).ToArray();
                    var saved = passThrough;
                    passThrough = h;
                    try
                    {
                        var result = h.Method.Invoke(h.Method.IsStatic ? null : args[0], rest);
                        if (rest != args)
                            Array.Copy(rest, 0, args, 1, rest.Length);
                        return result;
                    }
                    finally
                    {
                        passThrough = saved;
                    }
                }
                var hook = chain[k];
                var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
                var orig = Orig(origType, a => Call(h, chain, k - 1, a));
                var withOrig = Prepend(orig, args);
                var value = hook.DynamicInvoke(withOrig);
                Array.Copy(withOrig, 1, args, 0, args.Length);
                return value;
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                // Callers see what the hook or the body threw, not the reflection wrapper.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        static object[] Prepend(object first, object[] rest)
        {
            var all = new object[rest.Length + 1];
            all[0] = first;
            rest.CopyTo(all, 1);
            return all;
        }

        // A delegate of the given type that packs its arguments into an array, calls body with it, then
        // copies ref and out values back from the array. Compiled once per delegate type.
        static Delegate Orig(Type type, Func<object[], object> body)
        {
            if (!origFactories.TryGetValue(type, out var factory))
            {
                var invoke = type.GetMethod("Invoke");
                var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                var bodyParameter = Expression.Parameter(typeof(Func<object[], object>));
                var args = Expression.Variable(typeof(object[]));
                var result = Expression.Variable(typeof(object));
                var steps = new List<Expression>
                {
                    Expression.Assign(args, Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object))))),
                    Expression.Assign(result, Expression.Invoke(bodyParameter, args))
                };
                steps.AddRange(parameters.Select((p, i) => (p, i)).Where(x => x.p.IsByRef)
                    .Select(x => Expression.Assign(x.p, Expression.Convert(Expression.ArrayIndex(args, Expression.Constant(x.i)), x.p.Type))));
                steps.Add(invoke.ReturnType == typeof(void) ? Expression.Empty() : Expression.Convert(result, invoke.ReturnType));
                var lambda = Expression.Lambda(type, Expression.Block(invoke.ReturnType, new[] { args, result }, steps), parameters);
                origFactories[type] = factory = Expression.Lambda<Func<Func<object[], object>, Delegate>>(lambda, bodyParameter).Compile();
            }
            return factory(body);
        }

        public static void Modify(MethodBase method, Delegate callback)
        {
            var h = Get(method);
            var manipulator = (ILContext.Manipulator)callback;
            h.IL.Add(manipulator);
            Refresh(h, manipulator);
        }

        public static void Unmodify(MethodBase method, Delegate callback)
        {
            var h = Get(method);
            int i = h.IL.LastIndexOf((ILContext.Manipulator)callback);
            if (i < 0)
                return;
            h.IL.RemoveAt(i);
            Refresh(h, null);
        }

        // Runs all manipulators, in the order added, on a fresh copy of the body from the file.
        static void Refresh(Hooks h, ILContext.Manipulator added)
        {
            var old = h.Body;
            var culprit = added;
            try
            {
                ILContext body = null;
                if (h.IL.Count > 0)
                {
                    body = new ILContext(Read(h.Method), h.Method);
                    foreach (var manipulator in h.IL.ToArray())
                    {
                        culprit = manipulator;
                        manipulator(body);
                    }
                    culprit = added;
                }
                Transpile(h, body);
            }
            catch
            {
                // The failing manipulator (or the one just added, when its result could not be put
                // in place) is dropped, and the method keeps the body it had.
                if (culprit != null)
                    h.IL.Remove(culprit);
                if (h.Body != old)
                    Transpile(h, old);
                throw;
            }
        }

        static void Transpile(Hooks h, ILContext body)
        {
            var transpiler = Own(nameof(Transpiler));
            if (h.Body != null)
                harmony.Unpatch(h.Method, transpiler);
            h.Body = body;
            if (body != null)
                harmony.Patch(h.Method, transpiler: new HarmonyMethod(transpiler));
        }

        // Harmony calls this whenever it rebuilds the method (also when a prefix comes or goes), so
        // the stored body is converted anew for each generator.
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator, MethodBase original) =>
            Get(original).Body.ToHarmony(generator);

        static MethodDefinition Read(MethodBase method)
        {
            var path = method.Module.Assembly.Location;
            if (!files.TryGetValue(path, out var bytes))
            {
                files[path] = bytes = File.ReadAllBytes(path);
                resolver.AddSearchDirectory(Path.GetDirectoryName(path));
            }
            var module = ModuleDefinition.ReadModule(new MemoryStream(bytes), new ReaderParameters { AssemblyResolver = resolver });
            return (MethodDefinition)module.LookupToken(method.MetadataToken);
        }
    }
}
