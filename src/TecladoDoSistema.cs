using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PribeTia;

/// <summary>O campo de texto por cima da opção de teclado do sistema do Android,
/// que devolve o texto pronto, com o acento.
/// <para>
/// A <see cref="TouchScreenKeyboard"/> só é tocada em métodos próprios, sem
/// inlining, para que quem não usa o teclado do sistema nunca chegue a ela.</para>
/// </summary>
public static class TecladoDoSistema
{
    private static TouchScreenKeyboard _kb;
    private static CampoTexto _dono;
    private static bool _avisou;

    /// <summary>Abertura bruta, num método que nunca é inlined: a
    /// TouchScreenKeyboard só é mencionada aqui dentro.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static TouchScreenKeyboard AbrirCru(string texto, string dica, int limite, bool numerico)
        => TouchScreenKeyboard.Open(texto ?? "", numerico ? TouchScreenKeyboardType.NumberPad
                                                          : TouchScreenKeyboardType.Default,
                                    false, false, false, false, dica ?? "", limite);
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string TextoCru(TouchScreenKeyboard k) => k.text;
    /// <summary>
    /// Internal codes keep TouchScreenKeyboard.Status out of every method except the NoInlining
    /// ones.
    /// </summary>
    private const int VISIBLE = 0, DONE = 1, OUTRO = 2;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int StatusCru(TouchScreenKeyboard k)
        => k.status == TouchScreenKeyboard.Status.Visible ? VISIBLE
         : k.status == TouchScreenKeyboard.Status.Done ? DONE : OUTRO;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool AtivoCru(TouchScreenKeyboard k) => k.active;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void DesligarCru(TouchScreenKeyboard k) => k.active = false;

    /// <summary>Se o teclado aberto é deste campo.</summary>
    public static bool EhDe(CampoTexto c) => c != null && _dono == c && _kb != null;

    /// <summary>Abre em cima do texto já digitado no campo. Em qualquer falha, o
    /// campo fica com o teclado de desenho que já tinha.</summary>
    public static void Abrir(CampoTexto c, string texto, string dica, int limite, bool numerico = false)
    {
        // Opening again for the current owner does nothing, so a second tap doesn't reset what was
        // typed.
        if (c == null || EhDe(c)) return;
        // Only one keyboard exists at a time. The previous owner loses its keyboard here.
        Fechar();
        try
        {
            // Rich-text tags are stripped from the hint before it is passed to the system
            // keyboard. For example, "<b>Nome</b>" becomes "Nome".
            var dicaLimpa = Regex.Replace(dica ?? "", "<[^>]*>", "");
            _kb = AbrirCru(texto, dicaLimpa, Math.Max(0, limite), numerico);
            // An owner is recorded only when Open returned a keyboard.
            _dono = _kb != null ? c : null;
            Plugin.Registro.LogInfo("[replay] teclado do sistema: " + (_kb != null ? "aberto" : "Open devolveu nulo"));
        }
        catch (Exception e)
        {
            _kb = null;
            _dono = null;
            if (!_avisou)
            {
                _avisou = true;   // uma vez só, que a porta abre de novo e a fala repetiria a cada toque
                Plugin.Avisar("[replay] teclado do sistema não abriu: " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    public static bool Ler(out string texto)
    {
        texto = null;
        if (_kb == null) return false;
        // This can return true with a null text. Callers check for null.
        try { texto = TextoCru(_kb); return true; }
        catch { return false; }
    }

    public enum Situacao { Aberto, Pronto, Fechado }

    /// <summary>Pronto quer dizer que o jogador confirmou (Concluído); Fechado, que o
    /// teclado foi embora sem confirmar (voltar, sair do jogo) ou não há teclado.</summary>
    public static Situacao Estado()
    {
        if (_kb == null) return Situacao.Fechado;
        try
        {
            int st = StatusCru(_kb);
            if (st == DONE) return Situacao.Pronto;
            if (st != VISIBLE) return Situacao.Fechado;
            // A keyboard reported Visible but no longer active counts as closed.
            return AtivoCru(_kb) ? Situacao.Aberto : Situacao.Fechado;
        }
        catch { return Situacao.Fechado; }
    }

    public static void FecharSeFor(CampoTexto c) { if (_kb != null && _dono == c) Fechar(); }

    public static void Fechar()
    {
        // The fields are cleared before deactivation, so state reads closed even if DesligarCru
        // throws.
        var k = _kb;
        _kb = null;
        _dono = null;
        if (k == null) return;
        try { DesligarCru(k); } catch { }
    }

    /// <summary>O campo que convocou o teclado não está mais focado (outra porta
    /// trocou o foco no mesmo toque, a tela mudou): o teclado vai embora junto.</summary>
    public static void Conferir()
    {
        if (_kb != null && Teclado.Foco != _dono) Fechar();
    }
}
