using System;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O boneco colorido do jogador (chapéu + visor + roupa + cor) desenhado no
/// retângulo do ícone. Se ainda não houver foto, o Desenho mantém a bolinha
/// colorida no lugar.
/// </summary>
public sealed partial class IconeDeJogador : Elemento
{
    private readonly SpriteRenderer[] _sr = new SpriteRenderer[4];
    private readonly Sprite[] _sprite = new Sprite[4];
    private readonly Rect[] _peca = new Rect[4];   // retângulo em pixels da foto
    private readonly bool[] _usaCor = new bool[4];
    private GameObject? _go;
    private Material? _mat;
    private bool _temFoto;
    private int _cor = -1;
    private int _id = -1;
    /// <summary>
    /// Sentinel meaning no signature recorded yet.
    /// </summary>
    private long _assinatura = long.MinValue;
    private bool _visivel = true;
    private float _proxima;
    private static bool _avisou;
    private Rect _r = new(-1, -1, -1, -1);

    public IconeDeJogador(Camada c) : base(c)
    {
        c.Registrar(this);
    }

    // Larga o material e as referências à foto; o próximo Por recria tudo via Garantir.
    internal override void Esquecer()
    {
        // Destroy may throw on an already destroyed object; the fields below are still cleared.
        try { if (_mat != null) { UnityEngine.Object.Destroy(_mat); } } catch { }
        _mat = null;
        _go = null;
        for (int i = 0; i < 4; i++) { _sr[i] = null!; _sprite[i] = null!; }
        _cor = _id = -1;
        _temFoto = false;
        _assinatura = long.MinValue;
        _r = new(-1, -1, -1, -1);
    }

    /// <summary>O boneco dá lugar à bolinha: esconde a foto do frame anterior.</summary>
    public void Esconder() => Ocultar();

    /// <summary>Esconde o GameObject do boneco (nunca destrói o que existe).</summary>
    internal override void Ocultar()
    {
        try
        {
            // Checking _visivel avoids calling SetActive every frame.
            if (_go != null && _visivel)
            {
                _go.SetActive(false);
                _visivel = false;
            }
        }
        catch { /* objeto destruído */ }
    }

    /// <summary>Garante a hierarquia e a deixa escondida.</summary>
    internal override void Nascer()
    {
        if (Garantir()) { Ocultar(); }
    }

    /// <summary>Cria a hierarquia 1x: o "boneco" (pai) e, por baixo, uma
    /// peça por camada, todas com a mesma ordem de desenho e criadas escondidas.
    /// </summary>
    private bool Garantir()
    {
        if (_go != null) { return true; }
        var raiz = C.Raiz;
        if (raiz == null) { return false; }
        _go = new GameObject("boneco");
        _go.layer = raiz.gameObject.layer;
        _go.transform.SetParent(raiz, false);
        for (int i = 0; i < 4; i++)
        {
            var pe = new GameObject("peca" + i);
            pe.layer = raiz.gameObject.layer;
            pe.transform.SetParent(_go.transform, false);
            _sr[i] = pe.AddComponent<SpriteRenderer>();
            _sr[i].sortingOrder = C.Ordem();
            pe.SetActive(false);
        }
        // The root stays active with inactive pieces; marking it visible lets the first Ocultar
        // really deactivate it.
        _visivel = true;
        return true;
    }

    /// <summary>Põe o boneco do ator <c>a</c> no retângulo <c>r</c>. A assinatura
    /// dos cosméticos dele é a chave de cache: ao mudar, a foto é refeita
    /// (Fotografar). Volta true se a foto foi posta; false = ainda não há foto
    /// pronta, e o Desenho segura a bolinha até ela chegar.</summary>
    public bool Por(Rect r, Palco.Ator? a)
    {
        try
        {
            if (a == null || !Garantir())

            {
                Ocultar(); // some a foto residual; o Desenho dá bolinha.
                return false;
            }
            if (a.Id != _id)
            {
                _id = a.Id;     // troca de ator: descarta na hora
                _temFoto = false;
                _assinatura = long.MinValue;
                _proxima = 0;   // fotografa na hora, sem um frame com o boneco do ator anterior
                _r = new(-1, -1, -1, -1); // força reencaixe na nova foto
            }
            // A assinatura é consultada no máximo a cada meio segundo.
            if (UnityEngine.Time.unscaledTime >= _proxima)
            {
                // Uses unscaled time so the throttle keeps running while the game's time scale is
                // zero.
                _proxima = UnityEngine.Time.unscaledTime + 0.5f;
                var ass = Assinatura(a);
                if (!_temFoto || ass != _assinatura)
                {
                    // If Fotografar fails, the old signature is kept, so the photo is retried on
                    // the next half-second check.
                    if (Fotografar(a))
                    {
                        _assinatura = ass;
                        // Reset so the new photo is fitted even when the rectangle didn't change.
                        _r = new Rect(-1, -1, -1, -1);
                    }
                }
            }
            if (!_temFoto) { Ocultar(); return false; }
            // Garantir succeeded above, so _go is set here.
            if (!_visivel) { _go!.SetActive(true); _visivel = true; }

            Visto = Time.frameCount;
            if (r != _r) { Encaixar(r); _r = r; }      // só reencaixa ao mudar
            return true;
        }
        catch (Exception e)
        {
            // Static flag: the warning is logged once for all icons, not per frame.
            if (!_avisou) { _avisou = true; Plugin.Registro.LogWarning("[replay] boneco da lista: " + e.Message + " — bolinha colorida no lugar"); }
            Ocultar();
            return false;
        }
    }

    /// <summary>
    /// A "foto" do boneco: as peças dele (chapéu de trás, corpo, visor, chapéu da frente) com o
    /// lugar de cada uma em volta do corpo. false sem o corpo.
    /// </summary>
    private bool Fotografar(Palco.Ator a)
    {
        var cs = a.Pc != null ? a.Pc.cosmetics : null;
        var corpo = cs?.currentBodySprite?.BodySprite;
        if (corpo == null || corpo.sprite == null) { _temFoto = false; return false; }
        SpriteRenderer[] pecas = { cs.hat?.BackLayer, corpo, cs.visor?.Image, cs.hat?.FrontLayer };
        Vector3 centro = corpo.bounds.center;
        for (int i = 0; i < 4; i++)
        {
            var sr = pecas[i];
            bool tem = sr != null && sr.enabled && sr.sprite != null;
            _sprite[i] = tem ? sr.sprite : null;
            if (!tem) continue;
            var b = sr.bounds;
            _peca[i] = new Rect(b.min.x - centro.x, b.min.y - centro.y, b.size.x, b.size.y);
            _usaCor[i] = i == 1;
        }
        _cor = a.P != null ? a.P.Cor : cs.ColorId;
        _temFoto = true;
        return true;
    }

    /// <summary>As peças da foto dentro de r, sem deformar, centradas.</summary>
    private void Encaixar(Rect r)
    {
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            if (_sprite[i] == null) continue;
            x0 = Mathf.Min(x0, _peca[i].xMin); y0 = Mathf.Min(y0, _peca[i].yMin);
            x1 = Mathf.Max(x1, _peca[i].xMax); y1 = Mathf.Max(y1, _peca[i].yMax);
        }
        if (x1 <= x0 || y1 <= y0) return;
        float k = Mathf.Min(r.width / (x1 - x0), r.height / (y1 - y0));
        Vector3 meio = Local(r, 0f);
        float cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f;
        for (int i = 0; i < 4; i++)
        {
            var sr = _sr[i];
            if (sr == null) continue;
            bool tem = _sprite[i] != null;
            if (sr.gameObject.activeSelf != tem) sr.gameObject.SetActive(tem);
            if (!tem) continue;
            sr.sprite = _sprite[i];
            var p = _peca[i];
            var tam = _sprite[i].bounds.size;
            sr.transform.localPosition = new Vector3(meio.x + (p.center.x - cx) * k, meio.y + (p.center.y - cy) * k, meio.z - 0.001f * i);
            sr.transform.localScale = new Vector3(k * p.width / Mathf.Max(0.0001f, tam.x), k * p.height / Mathf.Max(0.0001f, tam.y), 1f);
            sr.color = _usaCor[i] ? Textos.CorDoJogador(_cor) : Color.white;
        }
    }

    /// <summary>Combina a cor e os ponteiros de chapéu/visor/roupa/corpo do jogador:
    /// muda só se ele trocar algum deles.</summary>
    private static long Assinatura(Palco.Ator a)
    {
        long s = 17;
        try
        {
            var pc = a.Pc;
            if (pc == null) { return s; }
            var cs = pc.cosmetics;
            if (cs == null) { return s; }
            // Each field sits in its own try so one failing read still leaves the others in the
            // hash; a missing cosmetic adds 0, and arithmetic overflow just wraps.
            try { s = s * 31 + cs.ColorId; } catch { }
            // Native pointers identify the cosmetic object, so swapping to another hat changes the
            // hash even at the same color.
            try { s = s * 31 + (cs.hat != null && cs.hat.Hat != null ? cs.hat.Hat.Pointer.ToInt64() : 0); } catch { }
            try { s = s * 31 + (cs.visor != null && cs.visor.visorData != null ? cs.visor.visorData.Pointer.ToInt64() : 0); } catch { }
            try { s = s * 31 + (cs.skin != null && cs.skin.skin != null ? cs.skin.skin.Pointer.ToInt64() : 0); } catch { }
            try { s = s * 31 + (cs.currentBodySprite != null && cs.currentBodySprite.BodySprite != null ? cs.currentBodySprite.BodySprite.Pointer.ToInt64() : 0); } catch { }
        }
        catch { }
        return s;
    }
}
