// Stand-in for the MMHOOK hook assembly (On.RoR2.*): each hook is an event of hook_* delegates.
// The game method runs its hooks as a chain, the last added outermost, that ends in its own body.
using System;

namespace On
{
    internal static class HookChain
    {
        /// <summary>
        /// Game methods in this stub reach their hooks only by calling Chain themselves, which
        /// rebuilds the chain on each call, whereas MMHOOK detours the method, so every caller,
        /// reflection included, goes through the hooks.
        /// </summary>
        internal static TOrig Build<TOrig, THook>(TOrig body, THook hooks, Func<THook, TOrig, TOrig> wrap) where THook : Delegate
        {
            if (hooks == null) return body;
            foreach (Delegate hook in hooks.GetInvocationList()) body = wrap((THook)hook, body);
            return body;
        }
    }
}

namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate void orig_OnInteractionBegin(global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);
        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, global::RoR2.PurchaseInteraction self, global::RoR2.Interactor activator);

        public static event hook_OnInteractionBegin OnInteractionBegin;

        internal static orig_OnInteractionBegin Chain(orig_OnInteractionBegin body)
        {
            return HookChain.Build(body, OnInteractionBegin, (hook, next) => (self, activator) => hook(next, self, activator));
        }
    }

    public static class HealthComponent
    {
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);

        public static event hook_TakeDamageProcess TakeDamageProcess;
        public static event hook_Heal Heal;

        internal static orig_TakeDamageProcess Chain(orig_TakeDamageProcess body)
        {
            return HookChain.Build(body, TakeDamageProcess, (hook, next) => (self, damageInfo) => hook(next, self, damageInfo));
        }

        internal static orig_Heal Chain(orig_Heal body)
        {
            return HookChain.Build(body, Heal, (hook, next) => (self, amount, mask, nonRegen) => hook(next, self, amount, mask, nonRegen));
        }
    }

    public static class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);

        public static event hook_PreMove PreMove;

        internal static orig_PreMove Chain(orig_PreMove body)
        {
            return HookChain.Build(body, PreMove, (hook, next) => (self, deltaTime) => hook(next, self, deltaTime));
        }
    }
}
