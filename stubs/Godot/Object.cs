// Stands in for the Godot engine's object model: GodotObject, signals as C# events, names, paths and awaiters.
using System.Collections;
using System.Runtime.CompilerServices;

namespace Godot
{
    public enum Error { Ok = 0 }
    public enum PropertyHint { None = 0 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
    }

    public class GodotObject : IDisposable
    {
        internal GodotObject() { }
        internal bool Freed;
        Dictionary<string, Variant>? _meta;
        Dictionary<string, List<SignalAwaiter>>? _awaiters;

        public class SignalName { }
        public class PropertyName { }

        public static bool IsInstanceValid(GodotObject? instance) => instance is not null && !instance.Freed;

        /// <summary>Raises the C# event of that signal and completes the awaiters waiting for it.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            // Holds only Ok, unlike Godot's Error, which has a value for each kind of failure.
            if (!Emit(signal, args)) GD.PushError($"Can't emit non-existing signal \"{signal}\" on {GetType().Name}.");
            return Error.Ok;
        }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal)
        {
            var awaiter = new SignalAwaiter(this);
            if (source is null) { GD.PushError("Parameter \"p_source\" is null: the awaiter never completes."); return awaiter; }
            source._awaiters ??= [];
            if (!source._awaiters.TryGetValue(signal, out var list)) source._awaiters[signal] = list = [];
            list.Add(awaiter);
            return awaiter;
        }

        public Variant GetMeta(StringName name, Variant @default = default) =>
            _meta != null && _meta.TryGetValue(name, out var value) ? value : @default;
        public bool HasMeta(StringName name) => _meta?.ContainsKey(name) == true;
        public void SetMeta(StringName name, Variant value) => (_meta ??= [])[name] = value;
        public bool IsQueuedForDeletion() => this is Node { QueuedForDeletion: true };

        /// <summary>Sets the property (by its snake_case engine name) at the end of the frame.</summary>
        public void SetDeferred(StringName property, Variant value) => SceneTree.Defer(() => Properties.Set(this, property, value));

        public virtual void _Notification(int what) { }

        public void Dispose() { Disposing(); GC.SuppressFinalize(this); }
        internal virtual void Disposing() { }

        /// <summary>Raises the signal: its C# event, then awaiters. False when the object has no such signal.</summary>
        internal bool Emit(string signal, params Variant[] args)
        {
            bool known;
            try { known = RaiseSignal(signal, args); }
            catch (Exception error) { GD.PushError(error.ToString()); known = true; }
            if (_awaiters != null && _awaiters.Remove(signal, out var waiting))
            {
                foreach (var awaiter in waiting) awaiter.Complete(args);
                known = true;
            }
            return known;
        }

        /// <summary>Each class raises the events it declares and otherwise asks its base.</summary>
        internal virtual bool RaiseSignal(string signal, Variant[] args) => false;

        internal static Variant Arg(Variant[] args, int index) => index < args.Length ? args[index] : default;
    }

    public class RefCounted : GodotObject
    {
        internal RefCounted() { }
        public new class SignalName : GodotObject.SignalName { }
    }

    public sealed class StringName : IDisposable, IEquatable<StringName>
    {
        readonly string _name;
        StringName(string name) => _name = name ?? "";
        public static implicit operator StringName(string from) => new(from);
        public static implicit operator string(StringName from) => from?._name!;
        public static bool operator ==(StringName? left, StringName? right) => left is null ? right is null : left.Equals(right);
        public static bool operator !=(StringName? left, StringName? right) => !(left == right);
        public bool Equals(StringName? other) => other is not null && other._name == _name;
        public override bool Equals(object? obj) => obj is StringName other && Equals(other);
        public override int GetHashCode() => _name.GetHashCode();
        public override string ToString() => _name;
        public void Dispose() { }
    }

    public sealed class NodePath : IDisposable, IEquatable<NodePath>
    {
        readonly string _path;
        NodePath(string path) => _path = path ?? "";
        public static implicit operator NodePath(string from) => new(from);
        internal bool IsEmpty => _path.Length == 0;
        public bool Equals(NodePath? other) => other is not null && other._path == _path;
        public override bool Equals(object? obj) => obj is NodePath other && Equals(other);
        public override int GetHashCode() => _path.GetHashCode();
        public override string ToString() => _path;
        public void Dispose() { }
    }

    public readonly struct Callable
    {
        readonly Action? _action;
        Callable(Action action) => _action = action;
        public static Callable From(Action action) => new(action);
        /// <summary>Calls the action at the end of the frame.</summary>
        public void CallDeferred(params Variant[] args)
        {
            // The args are ignored here and the action runs with none, while Godot passes them on
            // to the call.
            var action = _action;
            if (action != null) SceneTree.Defer(action);
        }
    }

    public interface IAwaiter<out TResult> : INotifyCompletion
    {
        bool IsCompleted { get; }
        TResult GetResult();
    }

    /// <summary>Completes the next time the awaited signal fires, unless the object that awaits it is freed first.</summary>
    public class SignalAwaiter : IAwaiter<Variant[]>
    {
        readonly GodotObject _target;
        Action? _continuation;
        Variant[] _result = [];
        internal SignalAwaiter(GodotObject target) => _target = target;
        public bool IsCompleted { get; private set; }
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) => _continuation = continuation;
        public IAwaiter<Variant[]> GetAwaiter() => this;
        internal void Complete(Variant[] args)
        {
            if (_target.Freed) return;
            _result = args;
            IsCompleted = true;
            var continuation = _continuation;
            _continuation = null;
            continuation?.Invoke();
        }
    }

    /// <summary>Reads and writes engine properties by their snake_case names ("scroll_vertical", "modulate:a").</summary>
    internal static class Properties
    {
        static string Pascal(string name) => string.Concat(name.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]));

        static System.Reflection.PropertyInfo? Find(GodotObject target, string name) =>
            target.GetType().GetProperty(Pascal(name), System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);

        internal static object? Get(GodotObject target, string path)
        {
            var parts = path.Split(':');
            var value = Find(target, parts[0])?.GetValue(target);
            return parts.Length > 1 ? Component(value, parts[1]) : value;
        }

        internal static void Set(GodotObject target, string path, Variant value)
        {
            var parts = path.Split(':');
            var property = Find(target, parts[0]);
            if (property == null || !property.CanWrite) { GD.PushError($"No property \"{parts[0]}\" on {target.GetType().Name}."); return; }
            object? converted;
            if (parts.Length > 1) converted = WithComponent(property.GetValue(target), parts[1], value.AsSingle());
            else converted = value.To(property.PropertyType);
            property.SetValue(target, converted);
        }

        static object? Component(object? value, string part) => (value, part) switch
        {
            (Color c, "r") => c.R, (Color c, "g") => c.G, (Color c, "b") => c.B, (Color c, "a") => c.A,
            (Vector2 v, "x") => v.X, (Vector2 v, "y") => v.Y,
            _ => null,
        };

        static object? WithComponent(object? value, string part, float f)
        {
            switch (value)
            {
                case Color c:
                    if (part == "r") c.R = f; else if (part == "g") c.G = f; else if (part == "b") c.B = f; else if (part == "a") c.A = f;
                    return c;
                case Vector2 v:
                    if (part == "x") v.X = f; else if (part == "y") v.Y = f;
                    return v;
                default: return value;
            }
        }
    }
}

namespace Godot.Collections
{
    /// <summary>
    /// Godot's Array&lt;T&gt; has public constructors and public Count, Add and indexer members;
    /// this stub is built only internally and offers those members only through the interfaces.
    /// </summary>
    public sealed class Array<T> : IList<T>, IReadOnlyList<T>
    {
        readonly List<T> _items;
        internal Array(IEnumerable<T> items) => _items = [.. items];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
        T IList<T>.this[int index] { get => _items[index]; set => _items[index] = value; }
        T IReadOnlyList<T>.this[int index] => _items[index];
        int ICollection<T>.Count => _items.Count;
        int IReadOnlyCollection<T>.Count => _items.Count;
        bool ICollection<T>.IsReadOnly => false;
        int IList<T>.IndexOf(T item) => _items.IndexOf(item);
        void IList<T>.Insert(int index, T item) => _items.Insert(index, item);
        void IList<T>.RemoveAt(int index) => _items.RemoveAt(index);
        void ICollection<T>.Add(T item) => _items.Add(item);
        void ICollection<T>.Clear() => _items.Clear();
        bool ICollection<T>.Contains(T item) => _items.Contains(item);
        void ICollection<T>.CopyTo(T[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
        bool ICollection<T>.Remove(T item) => _items.Remove(item);
    }
}
