using System;
using System.Collections.Generic;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A régua de texto: a largura de cada frase na fonte do quadro, pra cortar a linha pela medida e
/// não por um número de letras. As medidas ficam num cache de até uns 600 textos.
/// </summary>
public sealed class Regua
{
    private readonly float _px;
    private readonly bool _titulo;
    private readonly Dictionary<string, float> _cache =
        new Dictionary<string, float>(StringComparer.Ordinal);

    public Regua(float px, bool titulo) { _px = px; _titulo = titulo; }

    /// <summary>Largura do texto: a do cache, ou a medida da fonte; sem medida válida, um palpite
    /// pelo número de letras, que não é guardado.</summary>
    public float Medir(string texto)
    {
        if (string.IsNullOrEmpty(texto)) return 0f;
        if (_cache.TryGetValue(texto, out float m)) return m;
        float medido = -1f;
        try { medido = Ui.MedirLargura(Ui.Fonte(_titulo), texto, _px); }
        catch { /* sem medida: vale o palpite */ }
        // Only plausible widths are cached; failures and absurd values fall through to the guess.
        if (medido > 0.5f && medido < 20000f)
        {
            // Past 600 entries the whole cache is cleared, which bounds its memory.
            if (_cache.Count > 600) _cache.Clear();
            _cache[texto] = medido;
            return medido;
        }
        // The guess is 0.55 px per character per px of size. Example: 10 characters at 20 px gives
        // 110.
        return texto.Length * _px * 0.55f;
    }
}
