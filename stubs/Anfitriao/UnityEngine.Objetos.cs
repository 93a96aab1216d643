// Stand-in de UnityEngine.CoreModule.dll: objetos, GameObject, componentes, Transform e corrotinas.
// Um objeto destruído compara igual a null, como na Unity; a destruição acontece no fim do quadro.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Anfitriao;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        internal bool Morto;
        string _nome = "";
        public Object() { }
        public Object(IntPtr ponteiro) : base(ponteiro) { }
        public virtual string name { get => _nome; set => _nome = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => (int)(Pointer.ToInt64() >> 4);
        public override string ToString() => name + " (" + GetType().Name + ")";

        static bool Nulo(Object o) => o is null || o.Morto;
        public static bool operator ==(Object x, Object y)
        {
            bool nx = Nulo(x), ny = Nulo(y);
            if (nx || ny) return nx && ny;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Nulo(exists);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && Morto;
        public override int GetHashCode() => Pointer.GetHashCode();

        public static void Destroy(Object obj) => Cena.Destruir(obj);
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            // This stub marks the root of the hierarchy, whereas Unity applies DontDestroyOnLoad
            // only to root objects and warns for a child.
            go.transform.Raiz.gameObject.Persistente = true;
        }
        public static Il2CppArrayBase<T> FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static Il2CppArrayBase<T> FindObjectsOfType<T>(bool includeInactive) where T : Object
            => new Il2CppReferenceArray<T>(Cena.Todos<T>(includeInactive).ToArray());
        public static T FindObjectOfType<T>() where T : Object => Cena.Todos<T>(false).FirstOrDefault();
        public static T Instantiate<T>(T original) where T : Object => Cena.Clonar(original);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Componentes = new List<Component>();
        internal bool Persistente;
        bool _ativo = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Prender(this);
            Componentes.Add(transform);
            Cena.Registrar(this);
        }
        public Transform transform { get; internal set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _ativo;
        public bool activeInHierarchy => !Morto && _ativo && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            bool antes = activeInHierarchy;
            _ativo = value;
            // Quem acende pela primeira vez acorda agora, como na Unity.
            if (!antes && activeInHierarchy) Cena.AcordarArvore(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type tipo)
        {
            Component c = Cena.Criar(tipo);
            if (c is RectTransform rt) { TrocarTransform(rt); return rt; }
            if (tipo.GetCustomAttribute<PedeRectTransformAttribute>(true) != null && transform is not RectTransform)
                TrocarTransform(new RectTransform());
            c.Prender(this);
            Componentes.Add(c);
            Cena.Acordar(c);
            return c;
        }
        void TrocarTransform(RectTransform novo)
        {
            var velho = transform;
            novo.Prender(this);
            novo.Copiar(velho);
            Componentes[Componentes.IndexOf(velho)] = novo;
            transform = novo;
        }
        public T GetComponent<T>() where T : class { foreach (var c in Componentes) if (c is T t && !c.Morto) return t; return null; }
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Object
            => new Il2CppReferenceArray<T>(transform.Descendentes(includeInactive).SelectMany(t => t.gameObject.Componentes).OfType<T>().Where(c => c).ToArray());
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : Object
            => transform.Descendentes(includeInactive).SelectMany(t => t.gameObject.Componentes).OfType<T>().FirstOrDefault(c => c);
    }

    // Marca os componentes que trocam o Transform do objeto por um RectTransform (os textos).
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class PedeRectTransformAttribute : Attribute { }

    public class Component : Object
    {
        GameObject _go;
        public Component() { }
        public Component(IntPtr ponteiro) : base(ponteiro) { }
        internal void Prender(GameObject go) => _go = go;
        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;
        public override string name { get => _go != null ? _go.name : base.name; set { if (_go != null) _go.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => _go?.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) where T : Object => _go.GetComponentsInChildren<T>(includeInactive);
        public Il2CppArrayBase<T> GetComponentsInChildren<T>() where T : Object => _go.GetComponentsInChildren<T>(false);
        public T GetComponentInChildren<T>() where T : Object => _go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) where T : Object => _go.GetComponentInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ponteiro) : base(ponteiro) { }
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ponteiro) : base(ponteiro) { }
        public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => Corrotinas.Comecar(this, routine?.Gerenciado);
        public Coroutine StartCoroutine(System.Collections.IEnumerator routine) => Corrotinas.Comecar(this, routine);
    }

    public class Transform : Component
    {
        Transform _pai;
        internal readonly List<Transform> Filhos = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => _pai; set => SetParent(value, true); }
        internal Transform Raiz => _pai == null ? this : _pai.Raiz;
        public Vector3 lossyScale => _pai == null ? localScale : Vector3.Scale(_pai.lossyScale, localScale);
        public Vector3 position
        {
            get => _pai == null ? localPosition : _pai.TransformPoint(localPosition);
            set => localPosition = _pai == null ? value : _pai.InverseTransformPoint(value);
        }
        /// <summary>
        /// This Transform has no rotation, so points are only scaled and moved; Unity also rotates
        /// them.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(s.x != 0 ? d.x / s.x : 0, s.y != 0 ? d.y / s.y : 0, s.z != 0 ? d.z / s.z : 0);
        }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 mundo = position;
            _pai?.Filhos.Remove(this);
            _pai = p;
            p?.Filhos.Add(this);
            if (worldPositionStays) position = mundo;
        }
        internal void Copiar(Transform velho)
        {
            localPosition = velho.localPosition; localScale = velho.localScale;
            if (velho._pai != null) { int i = velho._pai.Filhos.IndexOf(velho); _pai = velho._pai; _pai.Filhos[i] = this; }
            Filhos.AddRange(velho.Filhos);
            foreach (var f in Filhos) f._pai = this;
        }
        internal IEnumerable<Transform> Descendentes(bool inativos)
        {
            if (!inativos && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var f in Filhos.ToArray())
                foreach (var d in f.Descendentes(inativos)) yield return d;
        }
        internal void Soltar() { _pai?.Filhos.Remove(this); _pai = null; }
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
    }

    public class YieldInstruction : Il2CppSystem.Object { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal bool Acabou; }
}
