// Stand-in for the game's core: random numbers, weighted selection, the console and its commands,
// system initializers and the application that loads the game.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

[assembly: HG.Reflection.SearchableAttribute.OptIn]

namespace HG
{
    public static class ArrayUtils
    {
        public static void ArrayAppend<T>(ref T[] array, in T value)
        {
            Array.Resize(ref array, (array?.Length ?? 0) + 1);
            array[array.Length - 1] = value;
        }

        public static bool IsInBounds<T>(this T[] array, int index) => index >= 0 && index < array.Length;

        public static T GetSafe<T>(this T[] array, int index) => array.IsInBounds(index) ? array[index] : default;
    }

    public static class GameObjectExtensions
    {
        public static T EnsureComponent<T>(this GameObject gameObject) where T : Component => gameObject.GetComponent<T>() ?? gameObject.AddComponent<T>();
    }
}

namespace HG.Reflection
{
    public class SearchableAttribute : Attribute
    {
        /// <summary>Only assemblies carrying this are searched for console commands and system initializers.</summary>
        [AttributeUsage(AttributeTargets.Assembly)]
        public sealed class OptInAttribute : Attribute
        {
        }
    }
}

namespace RoR2
{
    /// <summary>xoroshiro128+, seeded through splitmix64.</summary>
    public class Xoroshiro128Plus
    {
        public ulong state0, state1;

        public Xoroshiro128Plus(ulong seed)
        {
            state0 = SplitMix(ref seed);
            state1 = SplitMix(ref seed);
        }

        public Xoroshiro128Plus(Xoroshiro128Plus other)
        {
            state0 = other.state0;
            state1 = other.state1;
        }

        private static ulong SplitMix(ref ulong x)
        {
            ulong z = x += 0x9E3779B97F4A7C15ul;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9ul;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBul;
            return z ^ (z >> 31);
        }

        private static ulong Rotl(ulong x, int k) => (x << k) | (x >> (64 - k));

        public ulong Next()
        {
            ulong s0 = state0, s1 = state1, result = s0 + s1;
            s1 ^= s0;
            state0 = Rotl(s0, 55) ^ s1 ^ (s1 << 14);
            state1 = Rotl(s1, 36);
            return result;
        }

        public ulong nextUlong => Next();
        public int nextInt => (int)Next();
        public float nextNormalizedFloat => (Next() >> 40) * (1f / (1 << 24));

        /// <summary>Upper bound exclusive.</summary>
        public int RangeInt(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : minInclusive + (int)(Next() % (ulong)(maxExclusive - minInclusive));

        public T NextElementUniform<T>(IList<T> list) => list[RangeInt(0, list.Count)];

        public T NextElementUniform<T>(List<T> list) => list[RangeInt(0, list.Count)];

        public T NextElementUniform<T>(T[] array) => array[RangeInt(0, array.Length)];
    }

    public class WeightedSelection<T>
    {
        public struct ChoiceInfo
        {
            public T value;
            public float weight;
        }

        public ChoiceInfo[] choices;
        private int _count;
        public float totalWeight { get; private set; }

        public WeightedSelection(int capacity = 8) => choices = new ChoiceInfo[capacity];

        public int Count => _count;

        public int Capacity
        {
            get => choices.Length;
            set
            {
                if (value < _count) throw new ArgumentOutOfRangeException(nameof(value));
                Array.Resize(ref choices, value);
            }
        }

        public void AddChoice(T value, float weight) => AddChoice(new ChoiceInfo { value = value, weight = weight });

        public void AddChoice(ChoiceInfo choice)
        {
            if (_count == choices.Length) Capacity = Math.Max(1, _count * 2);
            choices[_count++] = choice;
            totalWeight += choice.weight;
        }

        public void RemoveChoice(int choiceIndex)
        {
            totalWeight -= choices[choiceIndex].weight;
            Array.Copy(choices, choiceIndex + 1, choices, choiceIndex, _count - choiceIndex - 1);
            choices[--_count] = default;
        }

        public void ModifyChoiceWeight(int choiceIndex, float newWeight)
        {
            totalWeight += newWeight - choices[choiceIndex].weight;
            choices[choiceIndex].weight = newWeight;
        }

        public void Clear()
        {
            Array.Clear(choices, 0, _count);
            _count = 0;
            totalWeight = 0;
        }

        public ChoiceInfo GetChoice(int i) => choices[i];

        /// <summary>The choice whose share of the total weight holds the normalized index.</summary>
        public int EvaluateToChoiceIndex(float normalizedIndex)
        {
            float target = normalizedIndex * totalWeight, sum = 0;
            for (int i = 0; i < _count; i++)
            {
                sum += choices[i].weight;
                if (target < sum) return i;
            }
            return _count - 1;
        }

        public T Evaluate(float normalizedIndex) => choices[EvaluateToChoiceIndex(normalizedIndex)].value;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class SystemInitializerAttribute : Attribute
    {
        public readonly Type[] dependencies;

        public SystemInitializerAttribute(params Type[] dependencies) => this.dependencies = dependencies;
    }

    [Flags]
    public enum ConVarFlags
    {
        None = 0,
        Cheat = 1,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ConCommandAttribute : Attribute
    {
        public string commandName;
        public ConVarFlags flags;
        public string helpText;
    }

    public sealed class ConCommandException : Exception
    {
        public ConCommandException(string message) : base(message)
        {
        }
    }

    public class NetworkUser : MonoBehaviour
    {
    }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;

        public int Count => userArgs?.Count ?? 0;
        public string this[int i] => userArgs[i];

        public string GetArgString(int index) => index < Count ? userArgs[index] : throw new ConCommandException($"Argument {index} must be a string.");

        public string TryGetArgString(int index) => index < Count ? userArgs[index] : null;

        public int GetArgInt(int index) => TryGetArgInt(index) ?? throw new ConCommandException($"Argument {index} must be an integer.");

        public int? TryGetArgInt(int index) => index < Count && int.TryParse(userArgs[index], out int v) ? v : (int?)null;

        public ulong GetArgULong(int index) => index < Count && ulong.TryParse(userArgs[index], out ulong v) ? v : throw new ConCommandException($"Argument {index} must be an unsigned integer.");
    }

    /// <summary>The game console: registered commands run by name; an argument error is logged.</summary>
    public class Console : MonoBehaviour
    {
        public static Console instance;
        private static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<string> _transitionQueue = new Queue<string>();

        internal static void RegisterCommands(Type type)
        {
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                foreach (ConCommandAttribute attribute in method.GetCustomAttributes<ConCommandAttribute>())
                    commands[attribute.commandName] = method;
        }

        private void Update()
        {
            while (_transitionQueue.Count > 0) SubmitCmd(null, _transitionQueue.Dequeue());
        }

        /// <summary>
        /// recordSubmit is ignored in this stub, whereas the game's console uses it to record the
        /// command in its submission history.
        /// </summary>
        public void SubmitCmd(NetworkUser sender, string cmd, bool recordSubmit = false)
        {
            foreach (List<string> tokens in Split(cmd))
            {
                if (!commands.TryGetValue(tokens[0], out MethodInfo method))
                {
                    Debug.Log($"\"{tokens[0]}\" is not a recognized ConCommand or ConVar.");
                    continue;
                }
                var args = new ConCommandArgs { userArgs = tokens.Skip(1).ToList(), sender = sender, commandName = tokens[0] };
                try
                {
                    // This stub invokes every matching command directly and never reads
                    // ConVarFlags, so a Cheat command runs even with cheats off. The game refuses
                    // such a command.
                    method.Invoke(null, new object[] { args });
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogError($"Command \"{tokens[0]}\" failed: {e.InnerException?.Message}");
                }
            }
        }

        /// <summary>Splits on ';' and spaces, keeping quoted text together.</summary>
        private static List<List<string>> Split(string text)
        {
            var commandsOut = new List<List<string>> { new List<string>() };
            var token = new StringBuilder();
            bool quoted = false, hasToken = false;
            void EndToken()
            {
                if (hasToken) commandsOut[commandsOut.Count - 1].Add(token.ToString());
                token.Clear();
                hasToken = false;
            }
            foreach (char ch in text ?? "")
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    hasToken = true;
                }
                else if (!quoted && (ch == ' ' || ch == ';'))
                {
                    EndToken();
                    if (ch == ';') commandsOut.Add(new List<string>());
                }
                else
                {
                    token.Append(ch);
                    hasToken = true;
                }
            }
            EndToken();
            return commandsOut.Where(c => c.Count > 0).ToList();
        }

        /// <summary>Runs the quoted commands once the transition is over: the next frame.</summary>
        [ConCommand(commandName = "transition_command", helpText = "Runs the commands after a transition.")]
        private static void CCTransitionCommand(ConCommandArgs args) => instance._transitionQueue.Enqueue(args.GetArgString(0));
    }

    public static class LegacyResourcesAPI
    {
        public static T Load<T>(string path) where T : UnityEngine.Object => UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<T>(path).WaitForCompletion();
    }

    public static class SingletonHelper
    {
        public static void Assign<T>(ref T field, T instance) where T : UnityEngine.Object
        {
            if (field) Debug.LogError($"Duplicate instance of singleton class {typeof(T).Name}.");
            field = instance;
        }

        public static void Unassign<T>(ref T field, T instance) where T : UnityEngine.Object
        {
            if (field == instance) field = null;
        }
    }

    public static class InstanceTracker
    {
        private static readonly Dictionary<Type, List<MonoBehaviour>> instances = new Dictionary<Type, List<MonoBehaviour>>();

        private static List<MonoBehaviour> List<T>() => instances.TryGetValue(typeof(T), out var list) ? list : instances[typeof(T)] = new List<MonoBehaviour>();

        public static void Add<T>(T instance) where T : MonoBehaviour => List<T>().Add(instance);
        public static void Remove<T>(T instance) where T : MonoBehaviour => List<T>().Remove(instance);
        public static bool Any<T>() where T : MonoBehaviour => List<T>().Count > 0;
        public static T FirstOrNull<T>() where T : MonoBehaviour => List<T>().Count > 0 ? (T)List<T>()[0] : null;
        /// <summary>
        /// This stub returns a new copy on each call, so changes to the result never reach the
        /// tracker. The game hands out the tracker's own list.
        /// </summary>
        public static List<T> GetInstancesList<T>() where T : MonoBehaviour => List<T>().Cast<T>().ToList();
    }

    /// <summary>Loads the game: catalogs, system initializers (dependencies first) and console
    /// commands of every assembly that opts in, then raises onLoad and shows the title screen.</summary>
    public class RoR2Application : MonoBehaviour
    {
        public static RoR2Application instance;
        public static bool loadFinished;
        public static event Action onLoad;
        public static readonly Xoroshiro128Plus rng = new Xoroshiro128Plus((ulong)DateTime.UtcNow.Ticks);

        /// <summary>Stand-in only: the game process starts (its assets become addressable and the
        /// console exists) before the mod loader loads plug-ins.</summary>
        public static void Boot()
        {
            Content.RegisterAssets();
            var go = new GameObject("Application", typeof(RoR2Application), typeof(Console));
            DontDestroyOnLoad(go);
            instance = go.GetComponent<RoR2Application>();
            Console.instance = go.GetComponent<Console>();
        }

        /// <summary>Stand-in only: the game loads, after the plug-ins.</summary>
        public static void Load()
        {
            Type[] types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a.IsDefined(typeof(HG.Reflection.SearchableAttribute.OptInAttribute)))
                .SelectMany(a => a.GetTypes()).ToArray();
            foreach (Type type in types) Console.RegisterCommands(type);
            RunInitializers(types);
            instance.StartCoroutine(Language.Init());
            loadFinished = true;
            onLoad?.Invoke();
            UI.MainMenu.MainMenuController.ShowTitleScreen();
        }

        private static void RunInitializers(Type[] types)
        {
            var pending = types.SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (method: m, attribute: m.GetCustomAttribute<SystemInitializerAttribute>()))
                .Where(p => p.attribute != null).ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(p => p.attribute.dependencies.All(d => pending.All(q => q.method.DeclaringType != d)));
                if (ready.method == null) throw new InvalidOperationException("Circular system initializer dependencies");
                pending.Remove(ready);
                try
                {
                    ready.method.Invoke(null, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.LogException(e.InnerException);
                }
            }
        }
    }
}
