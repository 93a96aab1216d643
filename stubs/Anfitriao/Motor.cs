// O laço de quadros do stand-in, e o estado que o anfitrião escreve (tela, entrada, cena).
// Não vem de nenhum assembly do jogo: é a parte do motor que o exemplo e os testes dirigem.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Anfitriao
{
    // Os objetos vivos da cena, a destruição no fim do quadro e o ciclo de vida dos componentes.
    public static class Cena
    {
        static readonly List<GameObject> _objetos = new List<GameObject>();
        static readonly List<Object> _aDestruir = new List<Object>();
        static readonly HashSet<Component> _iniciados = new HashSet<Component>();
        public static string Nome { get; private set; } = "";

        internal static void Registrar(GameObject go) => _objetos.Add(go);
        public static IReadOnlyList<GameObject> Objetos => _objetos;
        public static IEnumerable<GameObject> Raizes => _objetos.Where(g => g && g.transform.parent == null);

        public static IEnumerable<T> Todos<T>(bool inativos) where T : Object
        {
            foreach (var go in _objetos.ToArray())
            {
                if (!go || (!inativos && !go.activeInHierarchy)) continue;
                if (go is T t) yield return t;
                foreach (var c in go.Componentes.ToArray())
                    if (c is T tc && c && (inativos || !(c is Behaviour b) || b.enabled)) yield return tc;
            }
        }

        // Troca de cena: tudo que não foi marcado com DontDestroyOnLoad some, e a nova cena é montada.
        public static void Carregar(string nome, Action montar)
        {
            foreach (var go in Raizes.Where(g => !g.Persistente).ToArray()) DestruirJa(go);
            Nome = nome;
            montar?.Invoke();
        }

        internal static Component Criar(Type tipo)
        {
            var vazio = tipo.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (vazio != null) return (Component)vazio.Invoke(null);
            // Tipo injetado pelo mod: só com o ClassInjector, e nasce pelo construtor (IntPtr).
            if (!Il2CppInterop.Runtime.Injection.ClassInjector.Registrado(tipo))
                throw new InvalidOperationException("o tipo " + tipo.FullName + " não foi registrado no IL2CPP (ClassInjector)");
            return (Component)Activator.CreateInstance(tipo, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NovoPonteiro());
        }

        static readonly HashSet<Component> _acordados = new HashSet<Component>();
        internal static void Acordar(Component c)
        {
            // Only Awake is sent here, and no message anywhere in this stub is OnEnable. Unity
            // calls OnEnable right after Awake on an enabled behaviour whose object is active, so
            // code that sets itself up in OnEnable never runs under this host.
            if (c.gameObject.activeInHierarchy && _acordados.Add(c)) Mensagem(c, "Awake");
        }
        internal static void AcordarArvore(GameObject go)
        {
            foreach (var t in go.transform.Descendentes(false))
                foreach (var c in t.gameObject.Componentes.ToArray()) if (!(c is Transform)) Acordar(c);
        }

        public static void Destruir(Object o)
        {
            if (o is null || o.Morto) return;
            lock (_aDestruir) _aDestruir.Add(o);
        }

        public static void DestruirJa(Object o)
        {
            if (o is null || o.Morto) return;
            switch (o)
            {
                case GameObject go:
                    foreach (var f in go.transform.Filhos.ToArray()) DestruirJa(f.gameObject);
                    foreach (var c in go.Componentes.ToArray()) if (!(c is Transform)) DestruirJa(c);
                    go.transform.Soltar();
                    go.transform.Morto = true;
                    go.Morto = true;
                    _objetos.Remove(go);
                    break;
                case Transform t:
                    DestruirJa(t.gameObject);
                    break;
                case Component c:
                    // OnDestroy goes to any MonoBehaviour whose GameObject is still alive, even
                    // one that was never awakened. Unity calls OnDestroy only on objects that were
                    // active at some point.
                    if (c.gameObject != null && !c.gameObject.Morto && c is MonoBehaviour) Mensagem(c, "OnDestroy");
                    Corrotinas.Parar(c as MonoBehaviour);
                    c.Morto = true;
                    c.gameObject?.Componentes.Remove(c);
                    _iniciados.Remove(c);
                    _acordados.Remove(c);
                    if (c is Camera cam) Camera.Todas.Remove(cam);
                    break;
                default:
                    o.Morto = true;
                    break;
            }
        }

        internal static void DestruirPendentes()
        {
            Object[] lista;
            lock (_aDestruir) { lista = _aDestruir.ToArray(); _aDestruir.Clear(); }
            foreach (var o in lista) DestruirJa(o);
        }

        // Instantiate: copia a árvore do objeto e aponta as referências internas para as cópias.
        internal static T Clonar<T>(T original) where T : Object
        {
            if (!original) throw new ArgumentException("Instantiate de um objeto nulo");
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go == null) return (T)ClonarRaso(original);
            var mapa = new Dictionary<Object, Object>();
            var novo = ClonarArvore(go, null, mapa);
            foreach (var par in mapa.ToArray())
                if (par.Value is Component c) Reapontar(c, mapa);
            foreach (var par in mapa) if (par.Value is Component c && !(c is Transform)) Acordar(c);
            return (T)mapa[original];
        }

        static GameObject ClonarArvore(GameObject go, Transform pai, Dictionary<Object, Object> mapa)
        {
            var novo = new GameObject(pai == null ? go.name + "(Clone)" : go.name) { layer = go.layer, tag = go.tag };
            if (go.transform is RectTransform rt) novo.AddComponent<RectTransform>().sizeDelta = rt.sizeDelta;
            novo.SetActive(go.activeSelf);
            mapa[go] = novo;
            mapa[go.transform] = novo.transform;
            // Only localPosition and localScale are carried over, so the clone's rotation is not
            // copied from the original. Unity's Instantiate copies the whole transform.
            novo.transform.localPosition = go.transform.localPosition;
            novo.transform.localScale = go.transform.localScale;
            if (pai != null) novo.transform.SetParent(pai, false);
            foreach (var c in go.Componentes)
            {
                if (c is Transform) continue;
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // and copies them shallowly. Unity's Instantiate copies only serialized fields and
                // leaves the rest at their defaults. Reapontar then re-points only the references
                // it recognises.
                var copia = (Component)ClonarRaso(c);
                copia.Prender(novo);
                novo.Componentes.Add(copia);
                if (copia is Camera cam) Camera.Todas.Add(cam);
                mapa[c] = copia;
            }
            foreach (var f in go.transform.Filhos) ClonarArvore(f.gameObject, novo.transform, mapa);
            return novo;
        }

        static readonly MethodInfo _clonarMembros = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly FieldInfo _ponteiro = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase)
            .GetField("<Pointer>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
        static Object ClonarRaso(Object o)
        {
            var copia = (Object)_clonarMembros.Invoke(o, null);
            _ponteiro.SetValue(copia, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NovoPonteiro());
            return copia;
        }

        static void Reapontar(Component c, Dictionary<Object, Object> mapa)
        {
            for (var t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    var v = f.GetValue(c);
                    if (v is Object u && mapa.TryGetValue(u, out var novo)) f.SetValue(c, novo);
                    else if (v != null && f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<>))
                    {
                        // Uma lista de referências (os colisores de um botão): cada cópia aponta para as suas.
                        var itens = (Array)f.FieldType.GetMethod("ToArray").Invoke(v, null);
                        for (int i = 0; i < itens.Length; i++)
                            if (itens.GetValue(i) is Object e && mapa.TryGetValue(e, out var ne)) itens.SetValue(ne, i);
                        f.SetValue(c, Activator.CreateInstance(f.FieldType, itens));
                    }
                    else if (v is Il2CppSystem.Object && !(v is Object) && f.FieldType.IsClass && !f.FieldType.IsArray && v.GetType().Namespace == null)
                    {
                        // Dados do jogo (NetworkedPlayerInfo, PlayerPhysics…) presos ao objeto: cada cópia tem os seus.
                        if (v.GetType().GetConstructor(Type.EmptyTypes) == null) continue;
                        var dado = _clonarMembros.Invoke(v, null);
                        _ponteiro.SetValue(dado, Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NovoPonteiro());
                        // As peças que ele aponta (o sprite do corpo, o chapéu…) são as da cópia.
                        foreach (var g in dado.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                            if (g.GetValue(dado) is Object pv && mapa.TryGetValue(pv, out var npv)) g.SetValue(dado, npv);
                        f.SetValue(c, dado);
                    }
                }
        }

        // Awake/Start/Update/LateUpdate/OnDestroy achados pelo nome, como a Unity faz.
        static readonly Dictionary<(Type, string), MethodInfo> _mensagens = new Dictionary<(Type, string), MethodInfo>();
        static MethodInfo Achar(Type tipo, string nome)
        {
            if (_mensagens.TryGetValue((tipo, nome), out var m)) return m;
            for (var t = tipo; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(nome, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return _mensagens[(tipo, nome)] = m;
        }
        internal static void Mensagem(Component c, string nome)
        {
            var m = Achar(c.GetType(), nome);
            if (m == null) return;
            // The return value is discarded. A Start or other message written as an IEnumerator
            // only builds its enumerator and none of its body runs. Unity runs an IEnumerator
            // Start as a coroutine.
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"[anfitrião] {c.GetType().Name}.{nome}: {e.InnerException}"); }
        }

        internal static IEnumerable<MonoBehaviour> Ativos()
            => Todos<MonoBehaviour>(false).Where(m => m.enabled).ToArray();

        internal static void Atualizar(string nome)
        {
            foreach (var m in Ativos())
            {
                if (!m || !m.isActiveAndEnabled) continue;
                if (_iniciados.Add(m)) Mensagem(m, "Start");
                Mensagem(m, nome);
            }
        }
    }

    // Corrotinas de um MonoBehaviour: yield null volta depois do Update, WaitForEndOfFrame no fim do quadro.
    public static class Corrotinas
    {
        sealed class Rotina
        {
            public MonoBehaviour Dono;
            public readonly Stack<IEnumerator> Pilha = new Stack<IEnumerator>();
            public object Esperando;
            public Coroutine Marca = new Coroutine();
        }
        static readonly List<Rotina> _rotinas = new List<Rotina>();

        internal static Coroutine Comecar(MonoBehaviour dono, IEnumerator e)
        {
            var r = new Rotina { Dono = dono };
            if (e == null) { r.Marca.Acabou = true; return r.Marca; }
            r.Pilha.Push(e);
            _rotinas.Add(r);
            Passo(r);
            return r.Marca;
        }

        internal static void Parar(MonoBehaviour dono)
        {
            if (dono is null) return;
            foreach (var r in _rotinas.Where(r => ReferenceEquals(r.Dono, dono)).ToArray()) { r.Marca.Acabou = true; _rotinas.Remove(r); }
        }

        static void Passo(Rotina r)
        {
            while (r.Pilha.Count > 0)
            {
                bool seguiu;
                try { seguiu = r.Pilha.Peek().MoveNext(); }
                catch (Exception e) { Console.Error.WriteLine("[anfitrião] corrotina: " + e); seguiu = false; r.Pilha.Clear(); }
                if (!seguiu) { r.Pilha.Pop(); continue; }
                object atual = r.Pilha.Peek().Current;
                if (atual is Il2CppSystem.Collections.IEnumerator il) atual = il.Gerenciado;
                if (atual is IEnumerator filho) { r.Pilha.Push(filho); continue; }
                // Any yielded value that is not an enumerator, a WaitForEndOfFrame or an
                // unfinished Coroutine resumes on the next frame's pass. Unity makes
                // WaitForSeconds wait for scaled time and WaitForFixedUpdate wait for the physics
                // step.
                r.Esperando = atual;
                return;
            }
            r.Marca.Acabou = true;
            _rotinas.Remove(r);
        }

        // fimDoQuadro: só as que esperam WaitForEndOfFrame; senão, as que esperam um quadro.
        internal static void Rodar(bool fimDoQuadro)
        {
            foreach (var r in _rotinas.ToArray())
            {
                if (!_rotinas.Contains(r)) continue;
                // A routine is dropped only once its owner is destroyed. Unity also stops a
                // behaviour's coroutines when its GameObject is deactivated, so here they keep
                // running on inactive objects.
                if (!r.Dono) { _rotinas.Remove(r); continue; }
                bool fim = r.Esperando is WaitForEndOfFrame;
                if (fim != fimDoQuadro) continue;
                if (r.Esperando is Coroutine c && !c.Acabou) continue;
                Passo(r);
            }
        }
    }

    // A entrada do quadro: o anfitrião escreve, o Input lê; o que "desceu" vale um quadro.
    public static class Entrada
    {
        internal static Vector3 Mouse;
        internal static Vector2 Roda;
        internal static string Digitado = "";
        internal static readonly List<Touch> Toques = new List<Touch>();
        static readonly HashSet<KeyCode> _seguradas = new HashSet<KeyCode>(), _desceram = new HashSet<KeyCode>(), _subiram = new HashSet<KeyCode>();
        static readonly bool[] _botoes = new bool[3], _botoesDesceram = new bool[3], _botoesSubiram = new bool[3];
        // Pedidos entre quadros, cada um com o que ele mexe (a tecla, o botão, os toques…).
        static readonly List<(object Chave, Action Fazer)> _fila = new List<(object, Action)>();
        static void Pedir(object chave, Action a) { lock (_fila) _fila.Add((chave, a)); }

        public static void MoverMouse(float x, float y) => Pedir("mouse", () => Mouse = new Vector3(x, y, 0));
        // Em pixels com a origem em cima, como Tela.Descrever dá os retângulos.
        public static void MoverMouseDeCima(float x, float y) => MoverMouse(x, Screen.height - y);
        public static void Rolar(float dy) => Pedir("roda", () => Roda = new Vector2(0, dy));
        public static void Digitar(string texto) => Pedir("texto", () => Teclar(texto));
        // No Android com o teclado do sistema aberto, o que se digita vai pra ele; o Enter o fecha.
        static void Teclar(string texto)
        {
            var k = TouchScreenKeyboard.Aberto;
            if (Application.platform != RuntimePlatform.Android || k == null || !k.active || k.status != TouchScreenKeyboard.Status.Visible) { Digitado += texto; return; }
            foreach (char c in texto)
            {
                if (c == '\b') { if (k.text.Length > 0) k.text = k.text[..^1]; }
                else if (c == '\n' || c == '\r') { k.status = TouchScreenKeyboard.Status.Done; k.active = false; return; }
                else k.text += c;
            }
        }
        // Como no Unity, Enter e Backspace também entram no texto digitado do quadro.
        public static void ApertarTecla(KeyCode k) => Pedir(k, () =>
        {
            if (!_seguradas.Add(k)) return;
            _desceram.Add(k);
            if (k == KeyCode.Return || k == KeyCode.KeypadEnter) Teclar("\n");
            else if (k == KeyCode.Backspace) Teclar("\b");
        });
        public static void SoltarTecla(KeyCode k) => Pedir(k, () => { if (_seguradas.Remove(k)) _subiram.Add(k); });
        public static void ApertarBotao(int b) => Pedir("botão" + b, () => { if (!_botoes[b]) { _botoes[b] = true; _botoesDesceram[b] = true; } });
        public static void SoltarBotao(int b) => Pedir("botão" + b, () => { if (_botoes[b]) { _botoes[b] = false; _botoesSubiram[b] = true; } });
        public static void PorToques(IEnumerable<Touch> toques) { var l = toques.ToList(); Pedir("toques", () => { Toques.Clear(); Toques.AddRange(l); }); }

        internal static bool Segura(KeyCode k) => _seguradas.Contains(k);
        internal static bool Desceu(KeyCode k) => _desceram.Contains(k);
        internal static bool Subiu(KeyCode k) => _subiram.Contains(k);
        internal static bool BotaoSegurado(int b) => b >= 0 && b < 3 && _botoes[b];
        internal static bool BotaoDesceu(int b) => b >= 0 && b < 3 && _botoesDesceram[b];
        internal static bool BotaoSubiu(int b) => b >= 0 && b < 3 && _botoesSubiram[b];

        // No começo do quadro os pedidos passam a valer, em ordem, até um que mexe de novo no que
        // este quadro já mexeu: apertar e soltar a mesma tecla viram dois quadros.
        internal static void ComecarQuadro()
        {
            _desceram.Clear(); _subiram.Clear(); Roda = Vector2.zero; Digitado = "";
            for (int i = 0; i < 3; i++) { _botoesDesceram[i] = false; _botoesSubiram[i] = false; }
            Toques.RemoveAll(t => t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled);
            var usadas = new HashSet<object>();
            lock (_fila)
            {
                int n = 0;
                while (n < _fila.Count && usadas.Add(_fila[n].Chave)) n++;
                var agora = _fila.GetRange(0, n);
                _fila.RemoveRange(0, n);
                foreach (var p in agora) p.Fazer();
            }
        }
    }

    // A imagem da tela, para ReadPixels sem alvo e capturas: a cor de fundo da câmera principal e o
    // que as câmeras sem alvo desenham, da menor profundidade pra maior.
    public static class Tela
    {
        static RenderTexture _rt;
        internal static RenderTexture Atual
        {
            get
            {
                if (_rt == null || _rt.width != Screen.width || _rt.height != Screen.height) _rt = new RenderTexture(Screen.width, Screen.height, 0);
                var cam = Camera.main;
                var fundo = cam != null ? cam.backgroundColor : Color.black;
                fundo.a = 1f;
                _rt.Pintar(fundo);
                foreach (var c in Camera.allCameras.Where(c => c.targetTexture == null).OrderBy(c => c.depth)) c.DesenharSprites(_rt);
                return _rt;
            }
        }
        public static void Tamanho(int largura, int altura)
        {
            Screen.width = largura; Screen.height = altura;
            Display.main.systemWidth = largura; Display.main.systemHeight = altura;
        }

        // A câmera ligada que desenha a camada (a de maior profundidade).
        public static Camera CameraDe(int camada)
            => Camera.Todas.Where(c => c && c.enabled && c.gameObject.activeInHierarchy && (c.cullingMask & (1 << camada)) != 0)
                .OrderByDescending(c => c.depth).FirstOrDefault();

        public sealed class Peca
        {
            public string Tipo, Texto, Nome;
            public Rect Retangulo;       // em pixels da tela, origem no canto de cima à esquerda
            public int Camada, Ordem;
            public Color Cor;
            public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "{0} {1} [{2:0},{3:0} {4:0}x{5:0}] camada {6} ordem {7}", Tipo, Tipo == "texto" ? "\"" + Texto + "\"" : Nome,
                Retangulo.x, Retangulo.y, Retangulo.width, Retangulo.height, Camada, Ordem);
        }

        // O "renderizador" do stand-in: cada texto e sprite visível, com o retângulo na tela.
        public static List<Peca> Descrever()
        {
            var l = new List<Peca>();
            foreach (var go in Cena.Objetos.ToArray())
            {
                if (!go || !go.activeInHierarchy) continue;
                var cam = CameraDe(go.layer);
                if (cam == null) continue;
                foreach (var c in go.Componentes.ToArray())
                {
                    if (c is TMPro.TMP_Text t && t.enabled && !string.IsNullOrEmpty(t.text) && t.color.a > 0.01f)
                    {
                        var tam = t.rectTransform != null ? t.rectTransform.sizeDelta : Vector2.zero;
                        var esc = t.transform.lossyScale;
                        var b = new Bounds(t.transform.position, new Vector3(tam.x * Math.Abs(esc.x), tam.y * Math.Abs(esc.y), 0));
                        var r = NaTela(cam, b);
                        if (r.HasValue) l.Add(new Peca { Tipo = "texto", Texto = t.TextoSemMarcas(t.text), Nome = go.name, Retangulo = r.Value, Camada = go.layer, Ordem = (t as TMPro.TextMeshPro)?.sortingOrder ?? 0, Cor = t.color });
                    }
                    else if (c is SpriteRenderer sr && sr.enabled && sr.sprite != null && sr.color.a > 0.01f)
                    {
                        var r = NaTela(cam, sr.bounds);
                        if (r.HasValue) l.Add(new Peca { Tipo = "sprite", Nome = go.name, Retangulo = r.Value, Camada = go.layer, Ordem = sr.sortingOrder, Cor = sr.color });
                    }
                }
            }
            return l.OrderBy(p => p.Camada).ThenBy(p => p.Ordem).ToList();
        }

        static Rect? NaTela(Camera cam, Bounds b)
        {
            Vector3 a = cam.WorldToScreenPoint(b.min), z = cam.WorldToScreenPoint(b.max);
            var r = Rect.MinMaxRect(Math.Min(a.x, z.x), Screen.height - Math.Max(a.y, z.y), Math.Max(a.x, z.x), Screen.height - Math.Min(a.y, z.y));
            if (r.xMax < 0 || r.yMax < 0 || r.xMin > Screen.width || r.yMin > Screen.height) return null;
            return r;
        }
        public static void AreaSegura(Rect? r) => Screen.Seguro = r;
    }

    // O laço: tempo, entrada, Update, corrotinas, LateUpdate, fim do quadro, destruições.
    public static class Motor
    {
        public static float PassoDoQuadro = 1f / 60f;
        public static event Action AntesDoQuadro;
        public static event Action DepoisDoQuadro;
        public static bool SaidaPedida { get; private set; }
        internal static void PedirSaida() => SaidaPedida = true;

        /// <summary>Cada quadro leva o tempo de verdade dele (o anfitrião interativo): o que roda em
        /// segundo plano anda no mesmo passo que num jogo.</summary>
        public static bool TempoReal;
        static readonly System.Diagnostics.Stopwatch _relogio = System.Diagnostics.Stopwatch.StartNew();
        static double _proximoQuadro;

        public static void Quadro()
        {
            if (TempoReal)
            {
                double agora = _relogio.Elapsed.TotalSeconds;
                if (_proximoQuadro > agora) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(_proximoQuadro - agora));
                _proximoQuadro = Math.Max(_proximoQuadro, agora) + PassoDoQuadro;
            }
            Time.frameCount++;
            Time.unscaledDeltaTime = PassoDoQuadro;
            Time.unscaledTime += PassoDoQuadro;
            Time.time += PassoDoQuadro * Time.timeScale;
            Entrada.ComecarQuadro();
            AntesDoQuadro?.Invoke();
            // The frame has no FixedUpdate pass and no physics step, so FixedUpdate methods are
            // never called. Unity calls them on its fixed timestep.
            Cena.Atualizar("Update");
            Corrotinas.Rodar(false);
            Cena.Atualizar("LateUpdate");
            Som();
            Corrotinas.Rodar(true);
            // Pending destructions run after the WaitForEndOfFrame coroutines, so those routines
            // still see objects destroyed earlier in the frame. Unity destroys them after the
            // Update loop and before rendering, which is ahead of end-of-frame coroutines.
            Cena.DestruirPendentes();
            DepoisDoQuadro?.Invoke();
        }

        public static void Quadros(int n) { for (int i = 0; i < n; i++) Quadro(); }

        // O som do quadro: sem mixer, o que sai é silêncio; os filtros (OnAudioFilterRead) do objeto
        // do AudioListener recebem, como na Unity, as amostras intercaladas em estéreo (no array da
        // interop, como um método injetado no IL2CPP as recebe).
        static void Som()
        {
            foreach (var ouvido in Cena.Todos<AudioListener>(false))
            {
                if (!ouvido || !ouvido.enabled) continue;
                foreach (var c in ouvido.gameObject.Componentes.ToArray())
                {
                    var m = c is MonoBehaviour mb && mb.enabled ? c.GetType().GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Il2CppStructArray<float>), typeof(int) }, null) : null;
                    // The filter is called on the main thread, once per frame. Its buffer is
                    // zero-filled and sized for 1/60 s at the output rate (48000 Hz gives 800
                    // frames, 1600 floats), whatever PassoDoQuadro is. Unity calls
                    // OnAudioFilterRead on the audio thread with its DSP buffer.
                    m?.Invoke(c, new object[] { new Il2CppStructArray<float>(new float[AudioSettings.outputSampleRate / 60 * 2]), 2 });
                }
            }
        }
        public static void Segundos(float s) => Quadros(Math.Max(1, (int)Math.Round(s / PassoDoQuadro)));
    }

    // O aparelho Android simulado responde às chamadas JNI; sem aparelho, todas devolvem vazio.
    public static class Java
    {
        public interface IAparelho
        {
            IntPtr Classe(string nome);
            IntPtr ClasseDe(IntPtr obj);
            IntPtr Metodo(IntPtr classe, string nome, string assinatura, bool estatico);
            IntPtr Campo(IntPtr classe, string nome, string assinatura);
            object LerCampo(IntPtr classe, IntPtr campo);
            object Chamar(IntPtr alvo, IntPtr metodo, jvalue[] args);
            IntPtr NovoTexto(string s);
            string Texto(IntPtr s);
        }
        public static IAparelho Aparelho;
        internal static IntPtr Excecao;
        internal static IntPtr Classe(string n) => Aparelho?.Classe(n) ?? IntPtr.Zero;
        internal static IntPtr ClasseDe(IntPtr o) => Aparelho?.ClasseDe(o) ?? IntPtr.Zero;
        internal static IntPtr Metodo(IntPtr c, string n, string s, bool e) => Aparelho?.Metodo(c, n, s, e) ?? IntPtr.Zero;
        internal static IntPtr Campo(IntPtr c, string n, string s) => Aparelho?.Campo(c, n, s) ?? IntPtr.Zero;
        internal static object LerCampo(IntPtr c, IntPtr f) => Aparelho?.LerCampo(c, f);
        internal static object Chamar(IntPtr a, IntPtr m, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<jvalue> args)
            => Aparelho?.Chamar(a, m, args == null ? new jvalue[0] : (jvalue[])args);
        internal static IntPtr NovoTexto(string s) => Aparelho?.NovoTexto(s) ?? IntPtr.Zero;
        internal static string Texto(IntPtr s) => Aparelho?.Texto(s);
    }
}
