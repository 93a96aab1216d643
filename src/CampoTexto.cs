using System;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A single-line text field. Focus lives in Teclado.Foco, so at most one field is focused at a
/// time. Call Tratar every frame the field is visible, or it takes neither clicks nor keys.
/// </summary>
public sealed class CampoTexto : Elemento
{
    public string Texto = "";
    public int Limite = 60;
    public string Dica = "";
    public Rect R;
    public bool Numerico;

    /// <summary>Dispara quando o jogador confirma (Enter ou "Pronto").</summary>
    public Action<string> AoConfirmar;

    private readonly Caixa _fundo;
    private readonly Rotulo _txt;
    private bool _visivel;
    private Rect _ganhouEm;
    private int _ganhouNoQuadro = -1;
    private int _confirmouNoQuadro = -1;

    internal CampoTexto(Camada c) : base(c)
    {
        _fundo = new Caixa(c, true);
        _txt = new Rotulo(c);
    }

    internal override void Esquecer()
    {
        _fundo.Esquecer();
        _txt.Esquecer();
    }

    internal override void Nascer()
    {
        _fundo.Nascer();
        _txt.Nascer();
    }

    public bool Focado => Teclado.Foco == this;

    public void Por(Rect r, bool visivel = true, float px = 20f)
    {
        R = r;
        _visivel = visivel;
        if (visivel) Visto = Time.frameCount;
        // Hiding a focused field drops focus, so keystrokes don't keep going to a field nobody
        // sees.
        if (!visivel && Focado) Teclado.Foco = null;
        if (Toque.Celular)
        {
            // On phones the rect is registered again on every visible frame so touches land on it.
            // Hiding the field closes the system keyboard only if this field owns it.
            if (visivel) ToqueNaUi.Registrar(r, C);
            else TecladoDoSistema.FecharSeFor(this);
        }

        _fundo.Por(r, Focado ? new Color(0.20f, 0.24f, 0.34f, 1f) : new Color(0.13f, 0.14f, 0.20f, 1f),
                   visivel);
        // The cursor blinks on unscaled time, so it keeps blinking when timeScale is 0. The
        // integer part of time × 2 changes every 0.5 s, giving on and off phases of half a second
        // each.
        bool cursor = Focado && ((int)(Time.unscaledTime * 2f) % 2 == 0);
        // The hint shows only while the field is empty and unfocused. A focused empty field shows
        // just the cursor.
        string txt = string.IsNullOrEmpty(Texto) && !Focado
            ? $"<color=#8a90a0>{Dica}</color>"
            : Textos.Limpo(Texto, 400) + (cursor ? "|" : " ");
        _txt.Por(new Rect(r.x + 14f, r.y, r.width - 28f, r.height), txt, px, Color.white,
                 TextAlignmentOptions.Left, visivel);
    }

    public void Esconder() => Por(R, false);
    internal override void Ocultar()
    {
        if (Focado) Teclado.Foco = null;
        if (Toque.Celular) TecladoDoSistema.FecharSeFor(this);
        _visivel = false;
        _fundo.Ocultar();
        _txt.Ocultar();
    }

    /// <summary>Verdadeiro no quadro em que o jogador confirmou pelo "Pronto" do
    /// teclado do sistema; vale uma vez por quadro, para que várias portas possam
    /// perguntar sem que uma consuma a confirmação da outra.</summary>
    public bool Confirmou => _confirmouNoQuadro == Time.frameCount;

    /// <summary>Roda a cada quadro com o campo visível: o foco pelo clique ou pelo
    /// toque, e as teclas que o campo focado recebe.</summary>
    public void Tratar()
    {
        if (!_visivel) return;

        if (Toque.Celular)
        {
            if (!TratarToque()) return;
            // On Android the text comes from the system keyboard, so key reading is skipped. Other
            // touch devices fall through to the physical-key path.
            if (Plataforma.Android) { TratarTecladoDoSistema(); return; }
        }
        else if (Entrada.Clique)
        {
            if (R.Contains(C.MouseAqui)) Teclado.Foco = this;
            else if (Focado) Teclado.Foco = null;
        }

        if (!Focado) return;

        // colar, com Ctrl
        if ((Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) && Input.GetKeyDown(KeyCode.V))
        {
            // Reading the clipboard can throw, and then the paste is dropped. The return also
            // keeps that frame's typed characters from being appended.
            try { Acrescentar(GUIUtility.systemCopyBuffer); } catch { }
            return;
        }
        if (Input.GetKeyDown(KeyCode.Escape)) { Teclado.Foco = null; return; }
        string buf = Compat.TextoDigitado;
        if (string.IsNullOrEmpty(buf)) return;
        foreach (char c in buf)
        {
            if (c == '\b')
            {
                // Removes one UTF-16 unit.
                if (Texto.Length > 0) Texto = Texto[..^1];
            }
            else if (c == '\n' || c == '\r')
            {
                AoConfirmar?.Invoke(Texto);
            }
            else
            {
                Acrescentar(c.ToString());
            }
        }
    }

    /// <summary>Sem teclado físico, o clique troca de campo no quadro em que o
    /// dedo larga, sobe junto o teclado do celular e outro campo começa a tirar
    /// letras do mesmo toque — apaga um já preenchido. Só conta o que o jogador
    /// já apertava antes de o dedo se mexer.</summary>
    private bool TratarToque()
    {
        // Focus is taken only when ToqueNaUi awards this touch to this field. A touch that lands
        // anywhere else drops focus.
        if (ToqueNaUi.Ganhou(R, C, ref _ganhouNoQuadro, ref _ganhouEm))
        {
            Teclado.Foco = this;
            // a opção de texto do sistema: o Android fica sendo a tela de digitar inteira
            if (Plataforma.Android) TecladoDoSistema.Abrir(this, Texto, Dica, Limite, Numerico);
        }
        else if (Toque.Tocou && Focado)
        {
            Teclado.Foco = null;
        }
        if (!Focado)
        {
            // FecharSeFor checks the owner, so a field that isn't focused never closes another
            // field's keyboard.
            TecladoDoSistema.FecharSeFor(this);
            return false;
        }
        return true;
    }

    /// <summary>O que o jogador digitou é o que o Android devolve, e não o que
    /// chegaria pelas teclas: o teclado do sistema corrige, sugere e completa,
    /// o acento chega pronto, e apagar, colar e cortar entram na conta sozinhos.</summary>
    private void TratarTecladoDoSistema()
    {
        if (!TecladoDoSistema.EhDe(this))
        {
            // a tela pode ter trocado enquanto o teclado subia: o toque de cancelar
            // não chega a ninguém, e o campo ficaria focado de graça
            if (Entrada.Voltar) Teclado.Foco = null;
            return;
        }
        string lido;
        if (TecladoDoSistema.Ler(out lido) && lido != null)
        {
            string editado = Filtrado(lido);
            // The text is assigned only when it changed.
            if (editado != Texto) Texto = editado;
        }
        switch (TecladoDoSistema.Estado())
        {
            case TecladoDoSistema.Situacao.Pronto:
                TecladoDoSistema.FecharSeFor(this);
                // The frame is stamped before the callback runs, so Confirmou already reads true
                // inside AoConfirmar and for the rest of the frame.
                _confirmouNoQuadro = Time.frameCount;
                // A throwing callback is logged, and focus is still released below.
                try { AoConfirmar?.Invoke(Texto); } catch (Exception e) { Plugin.Avisar("[replay] campo: " + e.Message); }
                if (Focado) Teclado.Foco = null;
                break;
            case TecladoDoSistema.Situacao.Fechado:
                // fechado sem confirmar: o que foi digitado fica no campo do mesmo jeito
                TecladoDoSistema.FecharSeFor(this);
                if (Focado) Teclado.Foco = null;
                break;
        }
    }

    /// <summary>O limite da tela vale para o que entra pelo teclado do sistema
    /// também, e sem caractere de controle: nomes, salas e senhas têm tamanho
    /// que cabe nas caixas, e a senha fica no nível da que o teclado digitado
    /// já aceitava.</summary>
    private string Filtrado(string s)
    {
        // Capacity is clamped to 0 when Limite is negative. With Limite at 0 or below the result
        // is always empty.
        var sb = new System.Text.StringBuilder(Math.Min(s.Length, Math.Max(0, Limite)));
        foreach (char c in s)
        {
            if (char.IsControl(c)) continue;
            // Control characters are skipped before the limit check, so they never count toward
            // Limite.
            if (sb.Length >= Limite) break;
            sb.Append(c);
        }
        return sb.ToString();
    }

    private void Acrescentar(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        foreach (char c in s)
        {
            // caractere de controle do campo não entra (o teclado físico manda um '\n'
            // junto do Enter de confirmar)
            if (char.IsControl(c)) continue;
            // The limit counts UTF-16 units, not visible glyphs.
            if (Texto.Length >= Limite) break;
            Texto += c;
        }
    }
}
