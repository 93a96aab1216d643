using Touch = UnityEngine.Touch;
using TouchPhase = UnityEngine.TouchPhase;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Rect = UnityEngine.Rect;

namespace PribeTia;

/// Como o jogo olha o dedo.
///
/// O jogo foi feito pra aceitar BOTÃO e RODINHA. Um celular não tem nenhum dos dois, então cada um deles vira outra coisa:
///
/// | o jogo chama | no celular é | ao mesmo tempo |
/// |---|---|---|
/// | `Input.GetMouseButtonDown(0)` | encostar | `Toque.Tocou` |
/// | `Input.GetMouseButton(0)` | estar tocando agora | `Toque.Segurando` |
/// | posição do mouse | posição do dedo | `Toque.Ponto` |
/// | rodinha |dois dedos aproximando/afastando | `Toque.Pinca` |
///
/// Tudo o que já existe funciona de graça, porque passa a ler daqui.
public static class Toque
{
    /// `true` no Android de verdade e no `--simular`. Em PC normal é `false` e o programa se comporta como sempre.
    public static bool Celular { get; private set; } = Plataforma.Android;
    public static bool SimularNoPC { get; private set; }

    /// O zoom que o usuário fixou no cfg. `<= 0` é "automático".
    private static float _zoomCfg;

    public static void Iniciar(bool simularNoPC, float zoomDoCfg = 0f)
    {
        // Simulation is ignored on a real Android device.
        SimularNoPC = simularNoPC && !Plataforma.Android;
        Celular = Plataforma.Android || SimularNoPC;
        // A NaN or infinite zoom falls back to automatic.
        _zoomCfg = float.IsFinite(zoomDoCfg) ? zoomDoCfg : 0f;
        // Forces the dp scale to be measured again on next use.
        _pxPorDpBase = -1f;
    }

    /// Deu um toque curto (encostou e soltou sem arrastar) neste quadro. Uso único por quadro.
    public static bool Tocou { get; private set; }
    public static Vector2 PontoDoToque { get; private set; }

    /// Encostou agora. Quadro em que começou o gesto.
    public static bool Desceu { get; private set; }

    /// Tem dedo na tela agora. É o que o jogo chama de "o botão está apertado".
    public static bool Segurando { get; private set; }

    /// Onde está o dedo, na escala do projeto.
    public static Vector2 Ponto { get; private set; }

    /// Onde está o dedo, em pixel.
    public static Vector2 PontoNaTela { get; private set; }

    /// Onde o gesto começou. Serve pra rolagem.
    public static Vector2 Inicio { get; private set; }

    /// O dedo já percorreu mais do que cabe num toque. É arrasto: rolagem, ou soltar em cima de outra coisa.
    public static bool Arrastando { get; private set; }

    /// Quanto o dedo andou desde o quadro anterior, no projeto.
    public static Vector2 Delta { get; private set; }

    /// Pinça deste quadro. `1` é parado, `>1` abriu, `<1` fechou.
    public static float Pinca { get; private set; } = 1f;

    /// Onde a pinça está acontecendo, no projeto.
    public static Vector2 CentroDaPinca { get; private set; }

    public static bool Voltar { get; private set; }

    /// Há um ponteiro pra seguir: no PC sempre, no celular só com dedo na tela.
    public static bool TemPonteiro => !Celular || Segurando;

    /// Quantos gestos começaram até agora.
    internal static int ToquesVistos { get; private set; }

    /// Quantas vezes o Voltar foi apertado até agora.
    internal static int VoltaresVistos { get; private set; }

    /// Cliques do mouse imitado pela Unity enquanto o Input.touchCount nunca viu dedo.
    private static int _mouseSemDedo;

    /// Por que os dedos passaram a sair do mouse imitado; `null` enquanto vêm do touch.
    internal static string? DedosPeloMouse { get; private set; }

    private static int _quadro = -1;
    private static int _dedo = -1;
    private static float _distAnterior = -1f;
    private static int _pincaA = -1, _pincaB = -1;
    private static bool _houveSegundo, _consumido, _freio;

    public static void Atualizar()
    {
        var quadro = UnityEngine.Time.frameCount;
        // Several callers may run this in the same frame. The guard keeps per-frame flags such as
        // Tocou from being reset after one of them has already read them.
        if (quadro == _quadro) return;
        _quadro = quadro;

        (_alvosAnteriores, _alvosAtuais) = (_alvosAtuais, _alvosAnteriores);
        _alvosAtuais.Clear();

        Tocou = false;
        Desceu = false;
        Delta = Vector2.zero;
        Pinca = 1f;

        _consumido = false;
        try { Voltar = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape); }
        catch { Voltar = false; }
        if (Voltar) VoltaresVistos++;

        try
        {
            if (Plataforma.Android && DedosPeloMouse == null)
            {
                // Se o Input.touchCount/GetTouch estourar, a rota passa pro mouse imitado pela Unity.
                try { Dedos(); } catch (System.Exception e) { PassarProMouse($"Input.touchCount/GetTouch falhou: {e.GetType().Name}: {e.Message}"); }
                VigiarMouseSemDedo();
            }
            else if (Plataforma.Android || SimularNoPC) DedoDeMouse();
            else Mouse();
        }
        catch (System.Exception e)
        {
            // Um erro aqui não pode derrubar o quadro todo.
            Plugin.Avisar($"[replay] toque: {e.Message}");
            // Clears the held state, so a frame that threw does not leave a press stuck on.
            Segurando = false; Arrastando = false; _dedo = -1;
        }
    }

    /// O mouse imitado apertou várias vezes e o Input.touchCount nunca viu dedo? Então as próximas perguntas saem do mouse imitado.
    private static void VigiarMouseSemDedo()
    {
        // Counting stops once any real touch has begun or once the switch has already happened.
        if (DedosPeloMouse != null || ToquesVistos > 0) return;
        var apertou = false;
        try { apertou = UnityEngine.Input.GetMouseButtonDown(0); }
        catch { }
        if (!apertou) return;
        // Three emulated presses without a touch switch the source. The setter is private and
        // nothing here clears DedosPeloMouse, so the switch lasts for the run.
        if (++_mouseSemDedo >= 3) PassarProMouse($"o mouse imitado apertou {_mouseSemDedo} vezes e o Input.touchCount nunca viu dedo");
    }

    /// O que vale daqui pra frente são os cliques do mouse. O gesto que estava no meio é abandonado.
    private static void PassarProMouse(string porque)
    {
        if (DedosPeloMouse != null) return;
        DedosPeloMouse = porque;
        // Drops the gesture in progress, so no press stays held across the change of source.
        Segurando = false; Arrastando = false; _dedo = -1; _distAnterior = -1f;
        try { Plugin.Registro.LogWarning($"[replay] toque: {porque} — os dedos passam a sair do mouse imitado pela Unity (um dedo, sem pinça)"); }
        catch { }
    }

    /// Marca o toque como já usado.
    public static void Consumir() { _consumido = true; Tocou = false; }
    public static bool Consumido => _consumido;

    /// Atalho pro caso comum "um botão na tela": foi aqui o toque? Se foi, já marca como usado.
    public static bool TocouEm(Rect r)
    {
        // A tap already consumed, even by another button, is not seen again this frame.
        if (!Tocou || _consumido || !r.Contains(PontoDoToque)) return false;
        Consumir();
        return true;
    }

    private static void Mouse()
    {
        var mouse = (Vector2)UnityEngine.Input.mousePosition;
        var ponto = ParaProjeto(mouse);
        var agora = UnityEngine.Input.GetMouseButton(0);

        if (UnityEngine.Input.GetMouseButtonDown(0))
        {
            Desceu = true;
            Inicio = ponto;
            Arrastando = false;
        }

        // On the press frame Delta stays zero, since Ponto still holds the previous position.
        if (agora && !Desceu) Delta = ponto - Ponto;

        if (agora && !Arrastando && !Desceu && (ponto - Inicio).magnitude > LimiarDeArrasto)
            Arrastando = true;

        if (UnityEngine.Input.GetMouseButtonUp(0))
        {
            // Checked again on release, because the pointer may have crossed the threshold between
            // the last held frame and the release.
            if (!Arrastando && (ponto - Inicio).magnitude > LimiarDeArrasto) Arrastando = true;
            if (!Arrastando) { Tocou = true; PontoDoToque = ponto; }
            Arrastando = false;
        }

        Ponto = ponto;
        PontoNaTela = mouse;
        Segurando = agora;
    }

    /// PC simulando celular. O mouse faz o papel do dedo: o botão aperta, move e solta.
    ///
    /// **A rodinha faz o papel de uma pinça**, e isso é de propósito. No celular de verdade a pinça
    /// é um toque segundo caindo enquanto o primeiro continua na tela.
    ///
    /// Só conta com **Ctrl** segurado. A rodinha sozinha segue como sempre foi,
    /// então não muda a rotina de quem usa o programa por mouse.
    private static void DedoDeMouse()
    {
        var mouse = (Vector2)UnityEngine.Input.mousePosition;
        var ponto = ParaProjeto(mouse);

        if (UnityEngine.Input.GetMouseButtonDown(0))
        {
            Desceu = true;
            Segurando = true;
            Arrastando = false;
            _houveSegundo = false;
            _freio = false;
            Inicio = ponto;
            Ponto = ponto;
            PontoNaTela = mouse;
            ToquesVistos++;
        }
        else if (Segurando && UnityEngine.Input.GetMouseButton(0))
        {
            Delta = ponto - Ponto;
            Ponto = ponto;
            PontoNaTela = mouse;
            if (!Arrastando && (ponto - Inicio).magnitude > LimiarDeArrasto) Arrastando = true;
        }
        else if (Segurando)
        {
            Ponto = ponto;
            PontoNaTela = mouse;
            if (!Arrastando && (ponto - Inicio).magnitude > LimiarDeArrasto) Arrastando = true;
            // Same tap rule as the touch path: no drag, no pinch during the gesture, and no brake.
            if (!Arrastando && !_houveSegundo && !_freio)
            {
                Tocou = true;
                PontoDoToque = ponto;
            }
            Segurando = false;
            Arrastando = false;
        }

        var roda = UnityEngine.Input.mouseScrollDelta.y;
        if (roda != 0f && (UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl) ||
                           UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl)))
        {
            // Proporcional a quanto a roda andou: `1.1` por clique.
            Pinca = UnityEngine.Mathf.Pow(1.1f, roda);
            CentroDaPinca = ponto;
            // A Ctrl+wheel pinch while pressed blocks the tap on release, as a second finger
            // would.
            if (Segurando) _houveSegundo = true;
        }
    }

    private static void Dedos()
    {
        var n = UnityEngine.Input.touchCount;

        if (n >= 2)
        {
            // Any frame with two fingers marks the gesture, so releasing the main finger
            // afterwards never counts as a tap.
            _houveSegundo = true;
            var a = UnityEngine.Input.GetTouch(0);
            var b = UnityEngine.Input.GetTouch(1);

            // Os dedos "0" e "1" são números que a Unity reaproveita. Se trocou quem é cada um, a distância anterior
            // já não vale e viraria um salto falso de zoom num quadro só.
            if (a.fingerId != _pincaA || b.fingerId != _pincaB)
            {
                _pincaA = a.fingerId;
                _pincaB = b.fingerId;
                _distAnterior = -1f;
            }

            var pa = ParaProjeto(a.position);
            var pb = ParaProjeto(b.position);
            var d = Vector2.Distance(pa, pb);
            // Both distances must exceed 1, so the ratio is never taken against something near
            // zero. Right after a reset _distAnterior is -1, so the first frame of a pinch stays
            // at 1. Going from 200 to 220 gives 1.1.
            if (_distAnterior > 1f && d > 1f) Pinca = d / _distAnterior;
            _distAnterior = d;
            CentroDaPinca = (pa + pb) * 0.5f;
        }
        else
        {
            _distAnterior = -1f;
            _pincaA = -1;
            _pincaB = -1;
        }

        if (n == 0)
        {
            if (Segurando)
            {
                Segurando = false; Arrastando = false; _dedo = -1;
            }
            _houveSegundo = false;
            return;
        }

        for (var i = 0; i < n; i++)
        {
            var t = UnityEngine.Input.GetTouch(i);
            var tela = t.position;
            var ponto = ParaProjeto(tela);
            if (t.phase == TouchPhase.Began) ToquesVistos++;

            // Only a finger that begins while none is being followed becomes the tracked one.
            // Other fingers only feed the count and the pinch.
            if (_dedo < 0 && t.phase == TouchPhase.Began)
            {
                _dedo = t.fingerId;
                Desceu = true;
                Segurando = true;
                Arrastando = false;
                _freio = false;
                Inicio = ponto;
                Ponto = ponto;
                PontoNaTela = tela;
                _houveSegundo = n >= 2;
            }
            else if (t.fingerId == _dedo)
            {
                if (t.phase == TouchPhase.Moved || t.phase == TouchPhase.Stationary)
                {
                    Delta = ponto - Ponto;
                    Ponto = ponto;
                    PontoNaTela = tela;
                    if (!Arrastando && (ponto - Inicio).magnitude > LimiarDeArrasto) Arrastando = true;
                }
                else if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                {
                    Ponto = ponto;
                    PontoNaTela = tela;
                    if (!Arrastando && (ponto - Inicio).magnitude > LimiarDeArrasto) Arrastando = true;
                    // A Canceled touch ends the gesture but never produces a tap.
                    if (t.phase == TouchPhase.Ended && !Arrastando && !_houveSegundo && !_freio)
                    {
                        Tocou = true;
                        PontoDoToque = ponto;
                    }
                    Segurando = false;
                    Arrastando = false;
                    _dedo = -1;
                }
            }
        }
    }

    /// Parou de rolar na mão. O gesto em curso já não vira toque ao soltar.
    public static void Frear() { if (Segurando) _freio = true; }

    public static Vector2 ParaProjeto(Vector2 tela)
    {
        // Max(1) avoids dividing by zero while the screen reports no size.
        var w = UnityEngine.Mathf.Max(1, UnityEngine.Screen.width);
        var h = UnityEngine.Mathf.Max(1, UnityEngine.Screen.height);
        // Screen y grows upward and project y grows downward. Screen y 0 maps to Camada.H, and the
        // screen height maps to 0.
        return new Vector2(tela.x / w * Camada.W, (1f - tela.y / h) * Camada.H);
    }

    /// Na escala do projeto, um dp equivale ao quanto? Recalculado quando a altura da tela muda.
    ///
    /// A conta precisa dos pixels nativos, que **não são a resolução da janela**: usa o lado curto do que o
    /// Android reporta (Display.main.systemWidth/Height).
    private static float _pxPorDpBase = -1f, _pxPorDpDe = -1f;

    /// O Screen.dpi da Unity pode vir fora de 50..1000. Nesse caso o DPI sai da resolução
    /// (`lado curto nativo · 160 / LADO_CURTO_SUPOSTO_DP`) e isso vai no log.
    internal static float LadoCurtoNativo { get; private set; }
    internal static float DpiUsado { get; private set; }

    /// A conta saiu da resolução, não do Screen.dpi.
    internal static bool DpiFoiSuposto { get; private set; }

    /// DPI usado fora do Android, no PC simulando celular.
    private const float DPI_SIMULADO = 405f;

    /// Lado curto de referência em dp. Só entra quando o Screen.dpi não dá pra fiar.
    private const float LADO_CURTO_SUPOSTO_DP = 411f;

    /// Limite do zoom **automático**.
    /// O `--zoom`/`PribeTia.cfg` (mínimo 0.5) ainda passa por cima desse teto.
    private const float ZOOM_AUTO_MAX = 1.65f;

    internal static float PxPorDpBase
    {
        get
        {
            var altura = (float)UnityEngine.Screen.height;
            // The cache is keyed on screen height with half a pixel of slack. A rotation or resize
            // therefore recomputes it and logs again.
            if (_pxPorDpBase > 0f && UnityEngine.Mathf.Abs(altura - _pxPorDpDe) <= 0.5f) return _pxPorDpBase;
            _pxPorDpDe = altura;

            var dpi = 0f;
            var lado = 0f;
            var supondo = false;
            if (Plataforma.Android)
            {
                try { dpi = UnityEngine.Screen.dpi; } catch { }
                try
                {
                    var alvo = UnityEngine.Display.main;
                    lado = UnityEngine.Mathf.Min(alvo.systemWidth, alvo.systemHeight);
                }
                catch { }
            }
            else
            {
                dpi = DPI_SIMULADO;
            }

            // Sem lado curto nativo, cai na janela de jogo.
            if (lado <= 100f) lado = UnityEngine.Mathf.Min(UnityEngine.Screen.width, UnityEngine.Screen.height);
            if (lado <= 1f) lado = 1080f;

            // Off Android the fixed simulated dpi is never replaced by the guess.
            if (Plataforma.Android && !(dpi > 50f && dpi < 1000f))
            {
                dpi = lado * 160f / LADO_CURTO_SUPOSTO_DP;
                supondo = true;
            }

            // With Screen.dpi 420 and a 1080 px short side, 1 dp is 420/160 × 1 = 2.625 project
            // px. When the dpi is guessed from the side, the side cancels out and the result is
            // always 1080/411 ≈ 2.63.
            _pxPorDpBase = dpi / 160f * (1080f / lado);
            DpiUsado = dpi;
            LadoCurtoNativo = lado;
            DpiFoiSuposto = supondo;
            try
            {
                Plugin.Registro.LogInfo($"[replay] toque: dpi {dpi:0}"
                    + (Plataforma.Android ? supondo ? " (Screen.dpi inválido: suposto pela resolução)" : "" : " (simulado)")
                    + $", lado curto nativo {lado:0} px, tela {UnityEngine.Screen.width}x{UnityEngine.Screen.height} ⇒ 1 dp = {_pxPorDpBase:0.00} px de projeto sem zoom, zoom {ZoomSemCache(_pxPorDpBase):0.00}");
            }
            catch { }
            return _pxPorDpBase;
        }
    }

    /// <summary>
    /// A cfg zoom is clamped to 0.5..4 and ignores the automatic cap. Automatic zoom: 2.625 × 0.62
    /// ≈ 1.63, inside 1.2..1.65. A base of 3.0 would give 1.86, which is cut to 1.65.
    /// </summary>
    private static float ZoomSemCache(float baseDp)
        => _zoomCfg > 0f ? UnityEngine.Mathf.Clamp(_zoomCfg, 0.5f, 4f)
                         : UnityEngine.Mathf.Clamp(baseDp * 0.62f, 1.2f, ZOOM_AUTO_MAX);

    /// Zoom da interface no celular. O projeto é de PC.
    public static float Zoom
    {
        get
        {
            if (!Celular) return 1f;
            return ZoomSemCache(PxPorDpBase);
        }
    }

    /// `dp` em dp, devolvido em px do projeto. Fora do celular volta como veio.
    public static float Dp(float dp)
        => Celular ? dp * PxPorDpBase * (Camada.H / 1080f) : dp;

    /// Altura mínima dos botões. 48 dp é o que o Material Design pede.
    public static float Alvo => Celular ? Dp(48f) : 44f;

    /// Quanto o dedo pode andar sem ser arrasto. No celular o toque "parado" treme, então o limiar é maior.
    public static float LimiarDeArrasto => Celular ? Dp(8f) : 6f;

    /// Onde um gesto que começa perto da borda já pertence ao sistema (volta, barra de notificações).
    public static float BordaDoGesto => Celular ? Dp(32f) : 0f;

    /// A área útil da tela, na escala do projeto. Descontando o furo da câmera **e a barrinha de gesto de baixo**
    /// (`Screen.safeArea` da Unity), mais uma margem de 16 (dp no celular).
    public static Rect AreaSegura => AreaSeguraCom(Celular ? Dp(16f) : 16f);

    /// A mesma área útil, sem margem nenhuma.
    public static Rect AreaSeguraSemMargem => AreaSeguraCom(0f);

    private static Rect AreaSeguraCom(float m)
    {
        var projeto = new Rect(0, 0, Camada.W, Camada.H);
        Rect seguro;
        try { seguro = UnityEngine.Screen.safeArea; }
        catch { seguro = new Rect(0, 0, UnityEngine.Screen.width, UnityEngine.Screen.height); }

        var w = UnityEngine.Mathf.Max(1, UnityEngine.Screen.width);
        var h = UnityEngine.Mathf.Max(1, UnityEngine.Screen.height);
        var esq = seguro.xMin / w * Camada.W;
        var dir = seguro.xMax / w * Camada.W;
        // A tela conta o y de baixo pra cima; o projeto, de cima pra baixo: a inversão é com a altura.
        var baixo = (1f - seguro.yMax / h) * Camada.H;
        var cima = (1f - seguro.yMin / h) * Camada.H;

        // Safe inset and margin do not add up; the larger one wins. With an 80-unit notch inset
        // and a margin of 40, the left edge sits at 80.
        esq = UnityEngine.Mathf.Max(esq, projeto.xMin + m);
        dir = UnityEngine.Mathf.Min(dir, projeto.xMax - m);
        baixo = UnityEngine.Mathf.Max(baixo, projeto.yMin + m);
        cima = UnityEngine.Mathf.Min(cima, projeto.yMax - m);

        // Se a conta deu errado e a área ficou mínima, fica com a tela toda menos a margem: melhor um painel torto que um painel que some.
        if (dir - esq < 200f || cima - baixo < 200f) return new Rect(m, m, Camada.W - 2 * m, Camada.H - 2 * m);
        return Rect.MinMaxRect(esq, baixo, dir, cima);
    }

    /// A área de clique de um botão é maior que o botão que se vê.
    public static Rect AreaDeToque(Rect r)
    {
        var a = Alvo;
        var w = UnityEngine.Mathf.Max(r.width, a);
        var h = UnityEngine.Mathf.Max(r.height, a);
        // The center is kept and each side only grows up to Alvo. A 30×100 button with Alvo 44
        // becomes 44×100.
        return new Rect(r.center.x - w / 2, r.center.y - h / 2, w, h);
    }

    // ---------------------------------------------------------------------
    // Registro dos alvos (no celular; no PC fica vazio e tudo se comporta como antes)
    // ---------------------------------------------------------------------
    //
    // O dedo é impreciso: a área de clique de um botão pode cobrir a do botão do lado.
    //
    // Então, quando o dedo cai em mais de um botão do quadro anterior, ganha o que tem o dedo dentro e, empatando, o de centro mais perto.

    private const int TETO_ALVOS = 512;

    private static System.Collections.Generic.List<Rect> _alvosAtuais = new(64);
    private static System.Collections.Generic.List<Rect> _alvosAnteriores = new(64);

    public static void RegistrarAlvo(Rect r)
    {
        if (!Celular) return;
        // Past 512 registrations in a frame, further targets are dropped and cannot win.
        if (_alvosAtuais.Count < TETO_ALVOS) _alvosAtuais.Add(r);
    }

    /// O botão do quadro anterior que ganha o ponto `p`, se algum.
    public static Rect? AlvoMaisPerto(Vector2 p)
    {
        Rect? melhor = null;
        bool melhorDentro = false;
        var melhorD = float.MaxValue;
        for (var i = 0; i < _alvosAnteriores.Count; i++)
        {
            var r = _alvosAnteriores[i];
            var dentro = r.Contains(p);
            if (!dentro && !AreaDeToque(r).Contains(p)) continue;
            var d = (r.center - p).sqrMagnitude;
            // The first candidate always enters; after that, Ganha decides.
            if (Ganha(dentro, d, melhorDentro, melhorD) || melhor == null)
            {
                melhor = r;
                melhorDentro = dentro;
                melhorD = d;
            }
        }
        return melhor;
    }

    /// O dedo caiu em cima de mais de um botão? Ganha o que tem o dedo dentro e, empatando, o de centro mais perto.
    ///
    /// No PC vale só o retângulo do próprio botão.
    public static bool GanhaOAlvo(Rect r, Vector2 p)
    {
        // On PC the point must be inside the button itself; the enlarged area and neighbors are
        // not considered.
        if (!Celular) return r.Contains(p);
        var dentro = r.Contains(p);
        if (!dentro && !AreaDeToque(r).Contains(p)) return false;
        var d = (r.center - p).sqrMagnitude;
        for (var i = 0; i < _alvosAnteriores.Count; i++)
        {
            var o = _alvosAnteriores[i];
            // The button itself, or a copy within half a pixel, is skipped so it never competes
            // with itself.
            if (MesmoRetangulo(o, r)) continue;
            var doDeDentro = o.Contains(p);
            if (!doDeDentro && !AreaDeToque(o).Contains(p)) continue;
            // Ganha is strict, so a rival at exactly the same distance does not take the point
            // away from r.
            if (Ganha(doDeDentro, (o.center - p).sqrMagnitude, dentro, d)) return false;
        }
        return true;
    }

    /// Meio pixel de tolerância: o jogo faz a conta em `float`.
    public static bool MesmoRetangulo(Rect a, Rect b)
        => UnityEngine.Mathf.Abs(a.x - b.x) < 0.5f && UnityEngine.Mathf.Abs(a.y - b.y) < 0.5f &&
           UnityEngine.Mathf.Abs(a.width - b.width) < 0.5f && UnityEngine.Mathf.Abs(a.height - b.height) < 0.5f;

    /// <summary>
    /// Having the point inside beats being only in the enlarged area. Between equals, the smaller
    /// squared center distance wins, and a tie keeps the current best.
    /// </summary>
    private static bool Ganha(bool dentro, float d, bool outroDentro, float outroD)
        => dentro != outroDentro ? dentro : d < outroD;
}
