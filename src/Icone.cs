using UnityEngine;

namespace PribeTia;

/// <summary>
/// O ícone de uma função do jogo: um sprite na camada, pra virar o cantinho de um botão ou de um
/// contador. O GameObject nasce sob demanda, na raiz da camada.
/// </summary>
public sealed class Icone : Elemento
{
    private GameObject _go;
    private SpriteRenderer _sr;
    private Sprite _sprite;
    /// <summary>
    /// The -1 fields mark that nothing has been applied yet. They are reset whenever a new
    /// GameObject is made.
    /// </summary>
    private Rect _r = new Rect(-1, -1, -1, -1);
    private Color _cor = new Color(-1, -1, -1, -1);
    private bool _visivel = true;

    /// <summary>Ícone registrado na camada.</summary>
    public Icone(Camada c) : base(c) { c.Registrar(this); }

    /// <summary>Ícone que só se registra na camada quando <paramref name="registrar"/> é <c>true</c>.</summary>
    public Icone(Camada c, bool registrar) : base(c) { if (registrar) c.Registrar(this); }

    /// <summary>
    /// The references are dropped without destroying anything; the next Garantir builds a fresh
    /// object.
    /// </summary>
    internal override void Esquecer()
    {
        _go = null; _sr = null; _sprite = null;
    }

    private bool Garantir()
    {
        if (_go != null) return true;
        Transform raiz = C.Raiz;
        if (raiz == null) return false;
        _go = new GameObject("icone");
        // The icon takes the root's layer, so it renders with the rest of the layer.
        _go.layer = raiz.gameObject.layer;
        _go.transform.SetParent(raiz, false);
        _sr = _go.AddComponent<SpriteRenderer>();
        _sr.sortingOrder = C.Ordem();
        // A new object starts unconfigured, so the cached sprite, rect and color are cleared and
        // applied again.
        _sprite = null;
        _r = new Rect(-1, -1, -1, -1);
        _cor = new Color(-1, -1, -1, -1);
        _visivel = true;
        return true;
    }

    /// <summary>Some com o ícone, criando o GameObject se ainda não existe.</summary>
    public void Esconder()
    {
        try
        {
            if (!Garantir()) return;
            // _visivel mirrors the active state, so SetActive is only called on a change.
            if (_visivel) { _go.SetActive(false); _visivel = false; }
        }
        catch { /* o GameObject já pode ter sido descarregado */ }
    }

    internal override void Ocultar()
    {
        // Unlike Esconder, this never creates the object.
        try { if (_go != null && _visivel) { _go.SetActive(false); _visivel = false; } }
        catch { /* o GameObject já pode ter sido descarregado */ }
    }

    internal override void Nascer() { Esconder(); } // ícone nasce invisível

    /// <summary>
    /// Desenha o sprite inteiro dentro de r (sem deformar), na cor pedida. Sem sprite, some.
    /// </summary>
    public void Por(Rect r, Sprite sprite, Color cor, bool visivel = true)
    {
        try
        {
            if (!Garantir()) return;
            bool ver = visivel && sprite != null;
            if (ver != _visivel) { _go.SetActive(ver); _visivel = ver; }
            if (!ver) return;
            Visto = Time.frameCount;
            bool trocou = !ReferenceEquals(sprite, _sprite);
            if (trocou) { _sr.sprite = sprite; _sprite = sprite; }
            if (trocou || r != _r)
            {
                _go.transform.localPosition = Local(r, -0.005f);
                // The sprite's own size in units, whatever its pixels per unit: the smaller of the
                // two ratios keeps it whole inside r.
                var tam = sprite.bounds.size;
                float k = Mathf.Min(r.width / Mathf.Max(0.0001f, tam.x), r.height / Mathf.Max(0.0001f, tam.y));
                _go.transform.localScale = new Vector3(k, k, 1f);
                _r = r;
            }
            if (cor != _cor) { _sr.color = cor; _cor = cor; }
        }
        catch (System.Exception e) { Plugin.Avisar("[replay] ícone: " + e.Message); }
    }
}
