// Stand-in for MonoMod's hook endpoints (MonoMod.RuntimeDetour.HookGen), handing each hook on to
// Harmony in the net10.0 build, the one the host runs: every call of the hooked method (one that
// returns nothing, as the plugin's does) runs the hook with "orig" and "self", then the method's own
// arguments; the hook added last runs first.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
#if NET
using HarmonyLib;
#endif

namespace MonoMod.RuntimeDetour.HookGen
{
    public static class HookEndpointManager
    {
#if NET
        private static readonly Harmony harmony = new Harmony("MonoMod.RuntimeDetour.HookGen");
#endif
        private static readonly Dictionary<MethodBase, List<Delegate>> hooks = new Dictionary<MethodBase, List<Delegate>>();
        [ThreadStatic] private static bool callingOriginal;

        public static void Add(MethodBase method, Delegate hookDelegate)
        {
            if (!hooks.TryGetValue(method, out var methodHooks))
            {
                hooks[method] = methodHooks = new List<Delegate>();
#if NET
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(HookEndpointManager).GetMethod(nameof(Prefix), BindingFlags.NonPublic | BindingFlags.Static)));
#endif
            }
            methodHooks.Add(hookDelegate);
        }

        private static bool Prefix(MethodBase __originalMethod, object __instance, object[] __args)
        {
            if (callingOriginal)
            {
                callingOriginal = false;
                return true;
            }
            var arguments = __originalMethod.IsStatic ? __args : new[] { __instance }.Concat(__args).ToArray();
            Call(__originalMethod, hooks[__originalMethod].Count - 1, arguments);
            return false;
        }

        /// <summary>Runs hook number index with an "orig" that runs the hook before it, the first hook's "orig" being the method itself.</summary>
        private static object Call(MethodBase method, int index, object[] arguments)
        {
            if (index < 0)
            {
                callingOriginal = true;
                return method.IsStatic ? method.Invoke(null, arguments) : method.Invoke(arguments[0], arguments.Skip(1).ToArray());
            }
            var hook = hooks[method][index];
            var origType = hook.GetType().GetMethod("Invoke").GetParameters()[0].ParameterType;
            var parameters = origType.GetMethod("Invoke").GetParameters().Select(parameter => Expression.Parameter(parameter.ParameterType)).ToArray();
            Func<object[], object> next = origArguments => Call(method, index - 1, origArguments);
            var orig = Expression.Lambda(origType, Expression.Invoke(Expression.Constant(next),
                Expression.NewArrayInit(typeof(object), parameters.Select(parameter => Expression.Convert(parameter, typeof(object))))), parameters).Compile();
            return hook.DynamicInvoke(new object[] { orig }.Concat(arguments).ToArray());
        }
    }
}
