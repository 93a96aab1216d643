// Stand-in de Il2CppInterop.Runtime.dll e Il2Cppmscorlib.dll: a ponte gerenciada do IL2CPP.
// Aqui não há memória nativa: cada objeto ganha um Pointer próprio, único e estável enquanto vive.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _proximo = 0x10000;
        public IntPtr Pointer { get; }
        public Il2CppObjectBase() { Pointer = new IntPtr(Interlocked.Add(ref _proximo, 16)); }
        public Il2CppObjectBase(IntPtr ponteiro) { Pointer = ponteiro != IntPtr.Zero ? ponteiro : new IntPtr(Interlocked.Add(ref _proximo, 16)); }
        internal static IntPtr NovoPonteiro() => new IntPtr(Interlocked.Add(ref _proximo, 16));
        /// <summary>
        /// TryCast and Cast here are plain managed casts on the wrapper's C# type, so an object
        /// built as a base wrapper never casts to a derived one. Il2CppInterop instead checks the
        /// object's native class and can hand back a new wrapper of the target type.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
        public T Cast<T>() where T : Il2CppObjectBase
            => this as T ?? throw new InvalidCastException($"{GetType().Name} não é {typeof(T).Name}");
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Itens;
        protected Il2CppArrayBase(T[] itens) { Itens = itens; }
        public int Length => Itens.Length;
        public T this[int index] { get => Itens[index]; set => Itens[index] = value; }
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Itens).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Itens.GetEnumerator();
        public T[] ToArray() => (T[])Itens.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] arr) : base(arr ?? new T[0]) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] arr) => arr == null ? null : new Il2CppReferenceArray<T>(arr);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }
        public Il2CppStructArray(T[] arr) : base(arr ?? new T[0]) { }
        public static implicit operator Il2CppStructArray<T>(T[] arr) => arr == null ? null : new Il2CppStructArray<T>(arr);
        /// <summary>
        /// This conversion hands back the stub's own backing array, so writes to the result show up
        /// in the Il2CppStructArray. In Il2CppInterop the conversion copies the elements into a new
        /// managed array.
        /// </summary>
        public static implicit operator T[](Il2CppStructArray<T> arr) => arr?.Itens;
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    // O registro dos tipos do mod no IL2CPP: aqui só anota quem se registrou; AddComponent de um tipo
    // injetável sem registro falha como no jogo.
    public static class ClassInjector
    {
        static readonly HashSet<Type> _registrados = new HashSet<Type>();
        public static void RegisterTypeInIl2Cpp<T>() where T : class { lock (_registrados) _registrados.Add(typeof(T)); }
        public static bool IsTypeRegisteredInIl2Cpp<T>() where T : class { lock (_registrados) return _registrados.Contains(typeof(T)); }
        internal static bool Registrado(Type t) { lock (_registrados) return _registrados.Contains(t); }
    }
}

namespace Il2CppInterop.Runtime.Runtime { internal static class Vazio { } }

namespace Il2CppSystem
{
    using Il2CppInterop.Runtime.InteropTypes;

    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr ponteiro) : base(ponteiro) { }
    }

    public class Type : Object
    {
        public readonly System.Type Gerenciado;
        public Type(System.Type t) { Gerenciado = t; }
    }
}

namespace Il2CppSystem.Collections
{
    // Um enumerador do IL2CPP: aqui embrulha o enumerador gerenciado (WrapToIl2Cpp) ou um do jogo.
    public class IEnumerator : Il2CppSystem.Object
    {
        public readonly System.Collections.IEnumerator Gerenciado;
        public IEnumerator(System.Collections.IEnumerator gerenciado) { Gerenciado = gerenciado; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    // Como a da interop: Count, o índice e o foreach pelo enumerador, sem IEnumerable<T> (nada de LINQ).
    public class List<T> : Il2CppSystem.Object
    {
        readonly System.Collections.Generic.List<T> _itens = new System.Collections.Generic.List<T>();
        public int Count => _itens.Count;
        public T this[int index] { get => _itens[index]; set => _itens[index] = value; }
        public void Add(T item) => _itens.Add(item);
        public bool Remove(T item) => _itens.Remove(item);
        public void RemoveAt(int index) => _itens.RemoveAt(index);
        public void Clear() => _itens.Clear();
        public bool Contains(T item) => _itens.Contains(item);
        public System.Collections.Generic.List<T>.Enumerator GetEnumerator() => _itens.GetEnumerator();
        // Pro próprio anfitrião.
        internal System.Collections.Generic.List<T> Itens => _itens;
    }
}
