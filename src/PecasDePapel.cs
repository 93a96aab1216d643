using System.Collections.Generic;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// As peças que o papel do jogo monta nos bonecos do replay (efeitos com som): ficam caladas — o
/// replay toca os sons das habilidades ele mesmo (Sons). Devolver põe o volume de volta.
/// </summary>
public static class PecasDePapel
{
    static readonly Dictionary<nint, (AudioSource Fonte, float Volume)> _caladas = new Dictionary<nint, (AudioSource, float)>();
    static float _vigiarAte = -1f;

    public static void CalarPapel(PlayerControl pc, string nome)
    {
        if (pc == null) return;
        int n = 0;
        foreach (var efeito in pc.GetComponentsInChildren<RoleEffectAnimation>(true))
        {
            var fonte = efeito != null ? efeito.AudioSource : null;
            if (fonte == null || _caladas.ContainsKey(fonte.Pointer)) continue;
            _caladas[fonte.Pointer] = (fonte, fonte.volume);
            fonte.volume = 0f;
            n++;
        }
        if (n > 0) Plugin.Registro.LogInfo("[replay] papel de " + nome + ": " + n + " som(ns) do jogo calado(s)");
    }

    /// <summary>As peças podem nascer depois: por 3 s o palco é conferido de novo a cada quadro.</summary>
    public static void VigiarJa() => _vigiarAte = Time.unscaledTime + 3f;

    internal static void Vigiar()
    {
        if (Time.unscaledTime > _vigiarAte) return;
        foreach (var a in Palco.Lista) if (a.Pc != null) CalarPapel(a.Pc, a.P.Nome);
    }

    public static void Devolver()
    {
        foreach (var (fonte, volume) in _caladas.Values) try { if (fonte != null) fonte.volume = volume; } catch { }
        _caladas.Clear();
        _vigiarAte = -1f;
    }
}
