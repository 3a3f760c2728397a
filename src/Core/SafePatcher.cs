/*
 * Applies the mod's Harmony patches one class at a time and records which feature each class
 * belongs to, so a failure switches off only that feature or, for a core class, the whole mod.
 * PatchAll must run first. It sets the shared Harmony instance and log, fills Owners and Features,
 * patches the core classes and then the feature classes, and finally adds Guard as a finalizer to
 * every patched method. TryPatch patches a class and then walks the IL of that class and of
 * everything of ours it calls, through FindMissingMember, ReadCallees and MemberTokens, to find
 * references that no longer resolve. At run time, Guard and FindOwners trace an exception back to
 * a feature and schedule Unpatch or TurnModOff. IsOn reports the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace BenchLink.Core
{
    // Keeps the rest of the mod working when Harmony can't patch part of the game.
    //
    // Patch classes without a feature attribute are the core: if one of them can't be patched,
    // the whole mod is turned off. Patch classes with a feature attribute are patched per feature:
    // if one of them fails, or its code refers to a member the game no longer has, the patches of
    // that feature are taken out again and the feature stays off.
    //
    // Every patched method also gets a finalizer. When a patched method throws because a member or
    // type is missing, the feature behind it is turned off and its patches are taken out.
    // Methods Jotunn wraps get no finalizer.
    internal static class SafePatcher
    {
        // Features can be turned off by name for testing (a comma separated list):
        //   [Debug]
        //   DisabledFeatures = Village
        private const string DebugSection = "Debug";
        private const string DisabledFeaturesKey = "DisabledFeatures";

        /// <summary>
        /// Patch classes, their nested types and their callees are recognised by belonging to this
        /// assembly.
        /// </summary>
        private static readonly Assembly OurAssembly = typeof(SafePatcher).Assembly;
        /// <summary>
        /// Kept so that Guard can be added as a finalizer, and later recognised or removed again
        /// among the patches on a method.
        /// </summary>
        private static readonly MethodInfo GuardMethod = AccessTools.Method(typeof(SafePatcher), nameof(Guard));

        // Which feature each patch class belongs to; null for the core patches.
        private static readonly Dictionary<Type, string> Owners = new Dictionary<Type, string>();
        /// <summary>
        /// Maps a feature name to its patch classes. These keys are the only names that IsOn and
        /// the config accept.
        /// </summary>
        private static readonly Dictionary<string, List<Type>> Features = new Dictionary<string, List<Type>>();
        /// <summary>
        /// Holds the features switched off by the config, by a failed patch or by Guard. Names are
        /// only ever added to it, never removed.
        /// </summary>
        private static readonly HashSet<string> Off = new HashSet<string>();

        /// <summary>
        /// Caches successful ReadCallees results across TryPatch calls, so a method called from
        /// several patch classes is read only once.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<MethodBase>> Callees = new Dictionary<MethodBase, List<MethodBase>>();
        /// <summary>
        /// Maps each opcode's Value to its OpCode, taken from the public static fields of OpCodes,
        /// so MemberTokens can look up operand sizes. Two-byte opcodes have values from 0xFE00 up,
        /// which are negative as a short.
        /// </summary>
        private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(code => code.Value);

        /// <summary>
        /// Set by PatchAll. Every other method here depends on these two fields.
        /// </summary>
        private static Harmony _harmony;
        private static ManualLogSource _log;

        /// <summary>
        /// Becomes true only after every core class has patched, and false again in TurnModOff.
        /// </summary>
        public static bool ModEnabled { get; private set; }

        /// <summary>
        /// Gives false for a name that no patch class declared, as well as while the mod is off.
        /// </summary>
        public static bool IsOn(string feature) => ModEnabled && Features.ContainsKey(feature) && !Off.Contains(feature);

        /// <summary>
        /// Returns false when a core class fails, after everything has been unpatched. A failed
        /// feature only switches that feature off, and the method still returns true.
        /// </summary>
        public static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;
            var core = new List<Type>();
            foreach (var type in AccessTools.GetTypesFromAssembly(OurAssembly))
            {
                // Only the HarmonyPatch attribute on the type itself counts, not an inherited one.
                // Nested types are listed only if they carry the attribute themselves.
                if (!type.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }
                var name = type.GetCustomAttribute<FeatureAttribute>()?.Name;
                Owners[type] = name;
                if (name == null)
                {
                    core.Add(type);
                }
                else if (Features.TryGetValue(name, out var types))
                {
                    types.Add(type);
                }
                else
                {
                    Features[name] = new List<Type>(1) { type };
                }
            }
            // Called only after Features is filled, because both the config description and the
            // name matching use its keys.
            var disabled = ReadDisabledFeatures(config);
            // Core classes go first. If any of them fails, no feature is tried and ModEnabled
            // stays false.
            foreach (var type in core)
            {
                if (!TryPatch(type, out var reason))
                {
                    // ModEnabled is still false here, so TurnModOff unpatches at once instead of
                    // deferring.
                    TurnModOff($"{type.Name} couldn't be patched ({reason})");
                    return false;
                }
            }
            // Set before the features are patched and guarded, because Guard does nothing while it
            // is false.
            ModEnabled = true;
            foreach (var feature in Features)
            {
                if (disabled.Contains(feature.Key))
                {
                    Off.Add(feature.Key);
                    _log.LogInfo($"Feature \"{feature.Key}\" is off: turned off in the config.");
                    continue;
                }
                // The first failing class unpatches every class of its feature, including those
                // already patched, and the remaining classes of that feature are skipped.
                foreach (var type in feature.Value)
                {
                    if (!TryPatch(type, out var reason))
                    {
                        Off.Add(feature.Key);
                        Unpatch(feature.Value);
                        _log.LogError($"Feature \"{feature.Key}\" is off: {type.Name} couldn't be patched ({reason}). " +
                                      "The game may have changed; the rest of the mod still works.");
                        break;
                    }
                }
            }
            // The guards go on last, so they cover exactly the methods still patched after failed
            // features were taken out.
            AddGuards();
            return true;
        }

        // The features the config file turns off by name. Names are matched ignoring case.
        private static HashSet<string> ReadDisabledFeatures(ConfigFile config)
        {
            var disabled = new HashSet<string>();
            // With no features there is nothing to turn off, and no Debug entry is bound in the
            // config.
            if (Features.Count == 0)
            {
                return disabled;
            }
            var available = string.Join(", ", Features.Keys);
            var value = config.Bind(DebugSection, DisabledFeaturesKey, "",
                $"For testing: features to turn off, separated by commas. Leave empty to play normally. Features: {available}.");
            // The empty default splits into a single empty entry, which is skipped below.
            foreach (var entry in value.Value.Split(','))
            {
                var name = entry.Trim();
                if (name.Length == 0)
                {
                    continue;
                }
                // The feature's own spelling is stored, so an entry of village turns off a feature
                // named Village.
                var feature = Features.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
                if (feature != null)
                {
                    disabled.Add(feature);
                }
                else
                {
                    _log.LogWarning($"DisabledFeatures: there is no feature called \"{name}\". Features: {available}.");
                }
            }
            return disabled;
        }

        private static bool TryPatch(Type type, out string reason)
        {
            try
            {
                // Patch returns the originals it replaced. When it returns none, the class's code
                // is not read.
                var replaced = _harmony.CreateClassProcessor(type).Patch();
                // Harmony can patch without throwing while the patch code refers to a member the
                // game no longer has; that only shows when the code is read.
                reason = replaced != null && replaced.Count > 0 ? FindMissingMember(type) : null;
                if (reason != null)
                {
                    // A class that patched but refers to a missing member is unpatched alone and
                    // at once; the caller then decides about the rest of its feature.
                    Unpatch(new List<Type>(1) { type });
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                // Any exception Harmony throws, for example when a target method can't be found,
                // becomes the reason text.
                reason = Describe(exception);
                return false;
            }
        }

        // Reads the code of every method of the patch class, its nested types and everything of
        // ours they call. A member that can't be resolved is one the game no longer has.
        private static string FindMissingMember(Type type)
        {
            // The walk starts from every declared method and constructor of the class and of the
            // types nested in it, found by their outermost type.
            var pending = new Stack<MethodBase>();
            foreach (var part in AccessTools.GetTypesFromAssembly(OurAssembly)
                .Where(t => Outermost(t) == type))
            {
                foreach (var method in part.GetMethods(AccessTools.allDeclared))
                {
                    pending.Push(method);
                }
                foreach (var constructor in part.GetConstructors(AccessTools.allDeclared))
                {
                    pending.Push(constructor);
                }
            }
            // Makes each method be walked only once per call. A method that is already cached is
            // not read again, but its callees are still pushed, so missing members further down
            // are still found.
            var checked_ = new HashSet<MethodBase>();
            while (pending.Count > 0)
            {
                var method = pending.Pop();
                if (!checked_.Add(method))
                {
                    continue;
                }
                if (!Callees.TryGetValue(method, out var callees))
                {
                    // The first method that fails to resolve ends the walk. A failed method is not
                    // cached, so a later call reads it again.
                    callees = ReadCallees(method, out var reason);
                    if (reason != null)
                    {
                        return $"{method.DeclaringType?.Name}.{method.Name} uses something the game no longer has ({reason})";
                    }
                    Callees[method] = callees;
                }
                foreach (var callee in callees)
                {
                    pending.Push(callee);
                }
            }
            return null;
        }

        // The methods and constructors of our own code this method's code calls, including the
        // type initializers of our types it touches. Every member it refers to is resolved, so a
        // missing one shows up as the reason.
        private static List<MethodBase> ReadCallees(MethodBase method, out string reason)
        {
            reason = null;
            var callees = new List<MethodBase>();
            // Abstract methods, and methods without a body, have no IL and so call nothing.
            var il = method.IsAbstract ? null : method.GetMethodBody()?.GetILAsByteArray();
            if (il == null)
            {
                return callees;
            }
            // The generic arguments of the declaring type and of the method are passed to
            // ResolveMember, so tokens that refer to generic parameters resolve in context.
            var typeArguments = method.DeclaringType is { IsGenericType: true } ? method.DeclaringType.GetGenericArguments() : null;
            var methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
            try
            {
                // Every token is resolved, not only calls, so a missing field or type also throws
                // here.
                foreach (var token in MemberTokens(il))
                {
                    var member = method.Module.ResolveMember(token, typeArguments, methodArguments);
                    if (member is MethodBase called && called.DeclaringType?.Assembly == OurAssembly)
                    {
                        // Generic method instances are reduced to their definition, so all
                        // instantiations of one method share a single entry in Callees and in the
                        // checked set.
                        callees.Add(called is MethodInfo { IsGenericMethod: true } generic
                            ? generic.GetGenericMethodDefinition() : called);
                    }
                    // a type initializer of ours runs when its type is first used, so it counts as called
                    var owner = member as Type ?? member.DeclaringType;
                    if (owner?.Assembly == OurAssembly && owner.TypeInitializer != null)
                    {
                        callees.Add(owner.TypeInitializer);
                    }
                }
            }
            catch (Exception exception)
            {
                // A failed resolution, such as a MissingFieldException or a TypeLoadException,
                // ends the read. The returned list is then null.
                reason = Describe(exception);
                return null;
            }
            return callees;
        }

        // The metadata tokens in a method body: every opcode is one or two bytes, followed by
        // its operand; only field, method, type and token operands are returned.
        private static IEnumerable<int> MemberTokens(byte[] il)
        {
            // The bytes are read opcode by opcode, skipping each operand by its OperandType, so
            // bytes inside an operand are never taken for an opcode.
            var position = 0;
            while (position < il.Length)
            {
                short value = il[position++];
                // 0xFE is the first byte of every two-byte opcode. The second byte is combined
                // with it to make the dictionary key.
                if (value == 0xFE)
                {
                    value = (short)(0xFE00 | il[position++]);
                }
                var code = OpCodesByValue[value];
                switch (code.OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        yield return BitConverter.ToInt32(il, position);
                        position += 4;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        position += 1;
                        break;
                    case OperandType.InlineVar:
                        position += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        position += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a four-byte count followed by that many four-byte
                        // targets. For example, a count of 3 skips 4 + 12 = 16 bytes.
                        position += 4 + BitConverter.ToInt32(il, position) * 4;
                        break;
                    case OperandType.InlineNone:
                        break;
                    default:
                        // every other operand is four bytes
                        position += 4;
                        break;
                }
            }
        }

        // Takes the patches of the given classes out of the game, and the guard too on every
        // method where nothing else of ours is left.
        private static void Unpatch(List<Type> types)
        {
            // Both lists are copied before anything is unpatched, because unpatching changes the
            // patch information these enumerations read.
            foreach (var original in _harmony.GetPatchedMethods().ToList())
            {
                foreach (var patch in OurPatches(original).ToList())
                {
                    // A patch method may sit in a nested class, so its outermost type is compared
                    // with the given classes.
                    if (types.Contains(Outermost(patch.DeclaringType)))
                    {
                        _harmony.Unpatch(original, patch);
                    }
                }
                // All is also true when nothing of ours is left on the method, so removing the
                // guard is tried in that case too.
                if (OurPatches(original).All(patch => patch == GuardMethod))
                {
                    _harmony.Unpatch(original, GuardMethod);
                }
            }
        }

        private static IEnumerable<MethodInfo> OurPatches(MethodBase original)
        {
            // Only patches registered under this instance's id count, so other mods' patches on
            // the same method are neither blamed nor removed.
            var info = Harmony.GetPatchInfo(original);
            return info == null
                ? Array.Empty<MethodInfo>()
                : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Where(patch => patch.owner == _harmony.Id).Select(patch => patch.PatchMethod);
        }

        private static void AddGuards()
        {
            // Runs once from PatchAll, so only methods patched by then get a guard.
            foreach (var original in _harmony.GetPatchedMethods().ToList())
            {
                if (WrappedByJotunn(original))
                {
                    continue;
                }
                try
                {
                    _harmony.Patch(original, finalizer: new HarmonyMethod(GuardMethod));
                }
                catch (Exception exception)
                {
                    // the method stays patched: without the guard a breakage shows up as an error
                    // instead of a switched off feature
                    _log.LogWarning($"Couldn't guard {original.DeclaringType?.Name}.{original.Name} ({Describe(exception)}); " +
                                    "a game update that breaks it will show up as errors instead.");
                }
            }
        }

        // Methods Jotunn wraps itself; these are left without a guard.
        private static bool WrappedByJotunn(MethodBase method)
        {
            // Matching is by declaring type and method name only, so every overload with one of
            // these names is skipped.
            if (method.DeclaringType == typeof(ObjectDB) && method.Name is "Awake" or "CopyOtherDB" or "UpdateRegisters")
            {
                return true;
            }
            return method.DeclaringType == typeof(ZNetScene) && method.Name == "Awake";
        }

        // Finalizer on every patched method. When a missing member or type breaks it, the feature
        // behind it is turned off and the exception is swallowed; a broken core patch turns the
        // whole mod off. Anything else is passed on.
        private static Exception Guard(Exception __exception, MethodBase __originalMethod)
        {
            // Acts only while the mod is on, and only when the innermost exception is a
            // MissingMemberException (including MissingFieldException and MissingMethodException)
            // or a TypeLoadException. Returning the exception makes Harmony rethrow it unchanged.
            if (!ModEnabled || Innermost(__exception) is not (MissingMemberException or TypeLoadException))
            {
                return __exception;
            }
            var owners = FindOwners(__exception, __originalMethod, out var core);
            if (core)
            {
                // a core patch broke, so the whole mod goes
                TurnModOff(Describe(__exception));
                // Returning null makes Harmony swallow the exception.
                return null;
            }
            // When no patch class of ours can be blamed, the exception is passed on.
            if (owners.Count == 0)
            {
                return __exception;
            }
            foreach (var owner in owners)
            {
                // Off.Add is false for a feature that is already off, so a feature that keeps
                // throwing is logged and unpatched only once.
                if (Off.Add(owner))
                {
                    _log.LogError($"Feature \"{owner}\" is off: {Describe(__exception)}. " +
                                  "The game may have changed; the rest of the mod still works.");
                    var types = Features[owner];
                    // the patched original may be the thing that is running right now, so it is
                    // taken out later
                    ThreadingHelper.Instance.StartSyncInvoke(() => Unpatch(types));
                }
            }
            return null;
        }

        // The features an exception comes from: the first frame inside a patch class of ours tells
        // which. If a frame is in our code but not in a patch class, the patches of ours on the
        // original method are taken. core is set when a core patch is to blame.
        private static HashSet<string> FindOwners(Exception exception, MethodBase original, out bool core)
        {
            // Stack frames run from the throwing method outward. Every frame in our assembly sets
            // inOurCode, and the first one whose outermost type is a patch class decides on its own:
            // a core class sets core, and a feature class gives that single feature.
            var owners = new HashSet<string>();
            core = false;
            var inOurCode = false;
            // GetFrames can return null, which is treated as no frames.
            var frames = new StackTrace(exception, false).GetFrames() ?? Array.Empty<StackFrame>();
            foreach (var frame in frames)
            {
                var type = Outermost(frame.GetMethod()?.DeclaringType);
                if (type == null || type.Assembly != OurAssembly)
                {
                    continue;
                }
                inOurCode = true;
                if (Owners.TryGetValue(type, out var owner))
                {
                    core = owner == null;
                    if (!core)
                    {
                        owners.Add(owner);
                    }
                    return owners;
                }
            }
            // When no frame is in our code, nothing is blamed and Guard passes the exception on.
            if (!inOurCode)
            {
                return owners;
            }
            // Here the throwing code is ours but outside any patch class, so every feature with a
            // patch on this original is blamed. If a core class and the feature Village both patch
            // it, core is set and the whole mod goes off.
            foreach (var patch in OurPatches(original))
            {
                if (patch != GuardMethod && Owners.TryGetValue(Outermost(patch.DeclaringType), out var owner))
                {
                    if (owner == null)
                    {
                        core = true;
                    }
                    else
                    {
                        owners.Add(owner);
                    }
                }
            }
            return owners;
        }

        private static void TurnModOff(string reason)
        {
            // Records whether the mod was on. If it was, a patched method may be running, so
            // unpatching is deferred; during PatchAll the mod is still off and the patches come
            // out at once.
            var wasEnabled = ModEnabled;
            ModEnabled = false;
            _log.LogError($"The mod is off: {reason}. The game may have changed; wait for an update of this mod.");
            if (wasEnabled)
            {
                // the patched original may be the thing that is running right now
                ThreadingHelper.Instance.StartSyncInvoke(_harmony.UnpatchSelf);
            }
            else
            {
                _harmony.UnpatchSelf();
            }
        }

        private static Type Outermost(Type type)
        {
            // Climbs DeclaringType to the top-level class, so a nested helper maps to the patch
            // class that contains it. Null stays null.
            while (type?.DeclaringType != null)
            {
                type = type.DeclaringType;
            }
            return type;
        }

        private static Exception Innermost(Exception exception)
        {
            // For a wrapping exception such as TargetInvocationException or
            // TypeInitializationException, the last inner exception is the actual cause.
            while (exception?.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return exception;
        }

        private static string Describe(Exception exception)
        {
            exception = Innermost(exception);
            // Only the first line of the message is kept, so each log line stays short and shows
            // the exception type name first.
            var firstLine = exception.Message.Split('\n')[0].Trim();
            return $"{exception.GetType().Name}: {firstLine}";
        }
    }
}
