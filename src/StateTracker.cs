using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using RoR2;
using UnityEngine;

namespace DualSenseRain;

// Every machine on the body and the state each one is in.
internal sealed class StateTracker
{
    // A profile slot that means "whatever slot the machine was last activated from".
    const SkillSlot ByMachine = Profiles.AutoSlot;

    CharacterBody body;
    EntityStateMachine[] machines = Array.Empty<EntityStateMachine>();
    readonly Dictionary<EntityStateMachine, Active> active = new();
    readonly List<Active> current = new();
    static readonly Dictionary<Type, StateFx> cache = new();
    static readonly Dictionary<EntityStateMachine, SkillSlot> machineSlot = new();

    public static SkillSlot MachineSlot(EntityStateMachine m)
        => m && machineSlot.TryGetValue(m, out var s) ? s : SkillSlot.Primary;

    public static StateFx Lookup(Type t)
    {
        if (t == null) return null;
        if (cache.TryGetValue(t, out var fx)) return fx;    // including the misses
        // Walk up the base types until a profile names one.
        for (Type x = t; x != null && x != typeof(EntityState); x = x.BaseType)
            if (x.FullName != null && Profiles.States.TryGetValue(x.FullName, out fx))
                break;
        cache[t] = fx;
        return fx;
    }

    public bool IsLocal(EntityStateMachine m) => body && m && m.commonComponents.characterBody == body;

    public void Update(CharacterBody newBody)
    {
        // Machines are collected only when the body changes; the per-machine records start over
        // with it.
        if (newBody != body)
        {
            body = newBody;
            active.Clear();
            machines = body ? body.GetComponents<EntityStateMachine>() : Array.Empty<EntityStateMachine>();
        }
        current.Clear();
        if (!body) return;

        float now = Time.unscaledTime;
        foreach (var m in machines)
        {
            if (!m) continue;
            var st = m.state;
            if (!active.TryGetValue(m, out var a))
                active[m] = a = new Active { Offhand = m.customName == "Weapon2", Machine = m };
            if (a.State != st)
            {
                // Compared by type, not instance, so re-entering the same state keeps Since and
                // the ramp keeps climbing.
                bool same = a.State != null && st != null && a.State.GetType() == st.GetType();
                a.State = st;
                a.Fx = st != null ? Lookup(st.GetType()) : null;
                if (!same) a.Since = now;   // object changes per cast, so Secondary could never ramp
            }
            if (a.Fx != null) current.Add(a);
        }
    }

    // Remember which slot last drove each machine.
    public static void NoteSkill(GenericSkill skill, SkillSlot slot)
    {
        // The map is static and outlives any one body; failures while reading the skill are
        // dropped.
        try { var m = skill ? skill.stateMachine : null; if (m) machineSlot[m] = slot; } catch { }
    }

    public void Clear() { body = null; active.Clear(); current.Clear(); machines = Array.Empty<EntityStateMachine>(); }

    public bool IsReloading(SkillSlot slot) => IsReloading(slot, out _);

    static readonly PropertyInfo fixedAgeProp = typeof(EntityState)
        .GetProperty("fixedAge", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

    static float FixedAge(EntityState st)
        => fixedAgeProp != null ? (float)fixedAgeProp.GetValue(st, null) : 0f;

    // Duration reader per state type; null when the state has none.
    static readonly Dictionary<Type, Func<EntityState, float>> durationReaders = new();

    /// <summary>
    /// Returns seconds since the state began, or, with a ramp and a readable duration, progress
    /// through that duration scaled to Ramp. With fixedAge 0.5, duration 2 and Ramp 1.5 it gives
    /// 0.375; it tops out at Ramp once fixedAge reaches the duration.
    /// </summary>
    static float ChargeAge(Active a, TFx fx, float now)
    {
        float since = now - a.Since;
        // A hold with no ramp never reads the duration.
        if (fx.Ramp <= 0 || a.State == null) return since;
        try
        {
            Type t = a.State.GetType();
            // Resolved once per type; a miss is cached too.
            if (!durationReaders.TryGetValue(t, out var read))
            {
                read = null;
                // chargeDuration is tried on the whole type chain before duration, and the first
                // float found on the nearest type wins.
                foreach (string name in new[] { "chargeDuration", "duration" })
                {
                    for (Type scan = t; scan != null && read == null; scan = scan.BaseType)
                    {
                        var f = scan.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                        // The lambda captures this field, so the cached reader needs no further
                        // reflection lookup.
                        if (f != null && f.FieldType == typeof(float)) { read = s => (float)f.GetValue(s); break; }
                        var p = scan.GetProperty(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                        if (p != null && p.PropertyType == typeof(float) && p.GetGetMethod(true) != null)
                        { read = s => (float)p.GetValue(s, null); break; }
                    }
                    if (read != null) break;
                }
                durationReaders[t] = read;
            }
            if (read == null) return since;
            float dur = read(a.State);
            // Durations at or below 0.01 fall back to elapsed seconds instead of dividing by them.
            if (dur <= 0.01f) return since;
            // Two clocks: fixedAge pauses with GameModeController.timeScale, unscaledTime does not.
            return Mathf.Clamp01(FixedAge(a.State) / dur) * fx.Ramp;
        }
        catch { return since; }
    }

    // First state of the given type on any machine of the body.
    public T Find<T>() where T : EntityState
    {
        foreach (var m in machines)
            if (m && m.state is T st) return st;
        return null;
    }

    // The slot a state counts for: its profile's own, or the machine's; Primary on the
    // offhand machine counts as Secondary.
    static SkillSlot SlotOf(Active a)
    {
        // ByMachine defers to the slot that last drove the machine, Primary when none was noted.
        var s = a.Fx.Slot == ByMachine ? MachineSlot(a.Machine) : a.Fx.Slot;
        return a.Offhand && s == SkillSlot.Primary ? SkillSlot.Secondary : s;
    }

    public bool IsReloading(SkillSlot slot, out bool always)
    {
        foreach (var a in current)
            if (a.Fx.ReloadLock && (SlotOf(a) == slot || a.Fx.Slot2 == slot))
            {
                // A match through Slot2 always reports always as true, whatever ReloadAlways says.
                always = a.Fx.ReloadAlways || a.Fx.Slot2 == slot;
                return true;
            }
        always = false;
        return false;
    }

    // Any active state whose profile asks for gyro aim.
    public bool IsAiming()
    {
        foreach (var a in current) if (a.Fx.GyroAim) return true;
        return false;
    }

    public bool QuakeActive
    {
        get
        {
            foreach (var a in current) if (a.Fx.Quake) return true;
            return false;
        }
    }

    /// <summary>
    /// Per state the order is Late, then Hold, then Hold2, and the first state in machine order
    /// that matches wins. States with ReloadLock never count as a hold.
    /// </summary>
    public bool TryGetHold(SkillSlot slot, out TFx fx, out float age)
    {
        float now = Time.unscaledTime;
        foreach (var a in current)
        {
            if (a.Fx.ReloadLock) continue;
            if (SlotOf(a) == slot && a.Fx.Late.IsSet && InLate(a, now))
            { fx = a.Fx.Late; age = now - a.Since - LateStart(a); return true; }
            if (SlotOf(a) == slot && a.Fx.Hold.IsSet) { fx = a.Fx.Hold; age = ChargeAge(a, fx, now); return true; }
            if (a.Fx.Slot2 == slot && a.Fx.Hold2.IsSet) { fx = a.Fx.Hold2; age = now - a.Since; return true; }
        }
        fx = default; age = 0; return false;
    }

    // A hold that suppresses its slot's ready pulse drives the slot.
    public bool PulseSuppressed(SkillSlot slot)
    {
        foreach (var a in current)
            if (a.Fx.SuppressSlotPulse && !a.Fx.ReloadLock && ((SlotOf(a) == slot && a.Fx.Hold.IsSet) || (a.Fx.Slot2 == slot && a.Fx.Hold2.IsSet)))
                return true;
        return false;
    }

    // Body spawn: the Body machine sits in a spawn or drop-pod state, told by its class name.
    public static bool IsSpawning(CharacterBody body)
    {
        var m = EntityStateMachine.FindByCustomName(body.gameObject, "Body");
        if (!m || m.state == null) return false;
        // The class-name match ignores case, so "spawnstate" counts too.
        string n = m.state.GetType().FullName ?? "";
        return n.IndexOf("Spawn", StringComparison.OrdinalIgnoreCase) >= 0
            || n.IndexOf("SurvivorPod", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static SkillSlot ResolveKickSlot(SkillSlot kick, EntityStateMachine m)
        => kick == ByMachine ? MachineSlot(m) : kick;

    public string HoldName(SkillSlot slot)
    {
        foreach (var a in current)
            if (!a.Fx.ReloadLock && ((SlotOf(a) == slot && a.Fx.Hold.IsSet) || (a.Fx.Slot2 == slot && a.Fx.Hold2.IsSet)))
                return a.State?.GetType().Name ?? "?";
        return "?";
    }

    // Two ways a late cue finds its start. LateField reads the state's own float field;
    // LateAfter is the fallback when the field is missing or not positive. Cached per type.
    static readonly Dictionary<(Type, string), FieldInfo> entryFields = new();

    static float LateStart(Active a)
    {
        if (a.State == null) return a.Fx.LateAfter;
        var t = a.State.GetType();
        var name = a.Fx.LateField ?? "entryDuration";
        if (!entryFields.TryGetValue((t, name), out var fi))
        {
            fi = null;
            // The scan stops before EntityState, so only subclass fields are read.
            for (Type scan = t; scan != null && fi == null && scan != typeof(EntityState); scan = scan.BaseType)
            {
                var f = scan.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (f != null && f.FieldType == typeof(float)) fi = f;
            }
            entryFields[(t, name)] = fi;
        }
        try
        {
            // LateOffset may push the start to zero or below; then LateAfter is used, as with
            // entryDuration 0.3 and offset -0.5.
            if (fi != null) { float v = (float)fi.GetValue(a.State) + a.Fx.LateOffset; if (v > 0) return v; }
        }
        catch { }
        return a.Fx.LateAfter;
    }

    static bool InLate(Active a, float now)
    {
        float start = LateStart(a);
        return now - a.Since >= start;   // no upper bound: the late phase lasts until the state ends
    }

    // Entering the late phase is its own transition, reported once per state instance.
    readonly HashSet<EntityState> lateFired = new();
    public void CollectLateStarts(List<HFx> into)
    {
        float now = Time.unscaledTime;
        foreach (var a in current)
        {
            // A state with only Late set is still marked here, though it adds no cue.
            if (!a.Fx.Late.IsSet && !a.Fx.LateEnter.IsSet) continue;
            if (a.State == null || lateFired.Contains(a.State) || !InLate(a, now)) continue;
            lateFired.Add(a.State);
            if (a.Fx.LateEnter.IsSet) into.Add(a.Fx.LateEnter);   // once per state instance
        }
        // Ended states are never removed one by one, so past 64 they are dropped all at once; the
        // states still running stay marked.
        if (lateFired.Count > 64) lateFired.RemoveWhere(s => !current.Exists(a => a.State == s));
    }

    // Held rumble summed over the active states, heavy and light motors apart.
    public void HoldRumble(out float heavy, out float light)
    {
        heavy = light = 0;
        float now = Time.unscaledTime;
        foreach (var a in current)
        {
            // Inside the late phase the late levels apply, otherwise the hold's
            if (a.Fx.Late.IsSet || a.Fx.LateHeavy >= 0)
            {
                if (a.Fx.LateHeavy >= 0 && InLate(a, now))
                {
                    // The factor swings between 0.2 and 1.0 at 1.7 times HoldModHz.
                    float mz = a.Fx.HoldModHz > 0 ? 0.6f + 0.4f * Mathf.Sin((now - a.Since) * a.Fx.HoldModHz * 1.7f * 2 * Mathf.PI) : 1;
                    heavy += a.Fx.LateHeavy * mz;
                    light += (a.Fx.LateLight >= 0 ? a.Fx.LateLight : a.Fx.HoldLight) * mz;
                    continue;
                }
            }
            // Rises linearly from 0 to 1 over HoldRamp seconds; without HoldRamp the hold is at
            // full strength at once.
            float hr = a.Fx.HoldRamp > 0 ? Mathf.Clamp01((now - a.Since) / a.Fx.HoldRamp) : 1;
            if (a.Fx.Hold.IsSet && a.Fx.Hold.Ramp > 0)      // machine's own ramp takes over when longer
                hr = Mathf.Max(hr, ChargeAge(a, a.Fx.Hold, now) / a.Fx.Hold.Ramp);
            // With a ramp, the modulation speeds up as the intensity grows
            if (a.Fx.HoldModHz > 0) { float hz = a.Fx.HoldModHz * (a.Fx.Hold.Ramp > 0 ? 1 + hr : 1); hr *= 0.55f + 0.45f * Mathf.Sin((now - a.Since) * hz * 2 * Mathf.PI); }
            heavy += a.Fx.HoldHeavy * hr; light += a.Fx.HoldLight * hr;
        }
    }

    /// <summary>
    /// One record per machine, kept until the body changes.
    /// </summary>
    sealed class Active
    {
        public EntityState State;
        public StateFx Fx;
        public float Since;
        public bool Offhand;
        public EntityStateMachine Machine;
    }
}
