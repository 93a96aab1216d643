using System;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Tudo o que o mod precisa perguntar do jogo, em um lugar só.
///
/// <para>No Windows cada `Input.inputString`, cada `Physics2D.OverlapPointAll` pode ser
/// chamado direto. No Android o `inputString` não é lido, e a busca de colliders num ponto
/// vai pelo OverlapPointNonAlloc num buffer fixo, com a trava de camada -5.</para>
///
/// <para>Cada chamada à API do Unity fica num método próprio sem inline e é protegida por
/// try/catch, pra que uma API que lança numa plataforma nunca derrube o mod. Por isso
/// ninguém do mod chama UnityEngine.Input direto: tudo passa por aqui.</para>
/// </summary>
public static class Compat
{
    // Fica marcado quando a leitura ou a escrita do volume lançou alguma vez.
    private static bool _volumeQuebrado;
    private static Il2CppReferenceArray<Collider2D> _bufTodos;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string InputStringCru() => Input.inputString;

    public static string TextoDigitado
    {
        get
        {
            // On Android the engine's inputString is never read, so the result is always "".
            if (Plataforma.Android) return "";
            // A null from the engine becomes "", so callers never get null.
            try { return InputStringCru() ?? ""; }
            catch { return ""; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool VoltarSaiCru() => Input.backButtonLeavesApp;

    // Pro diagnóstico: a propriedade que fecha o jogo ao apertar voltar nem sempre tá
    // disponível: em algumas plataformas ela lança. Aqui nunca lança.
    public static string VoltarSaiDoApp
    {
        get
        {
            // The text carries the exception type's name, so a diagnostic report shows why the
            // answer is unknown.
            try { return VoltarSaiCru() ? "sim" : "não"; }
            catch (Exception e) { return "não sei (" + e.GetType().Name + ")"; }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string NomeCru(int camada) => LayerMask.LayerToName(camada);

    // Versão do LayerToName que promete nunca lançar: devolve null se a API falhar.
    public static string NomeDaCamada(int camada)
    {
        try { return NomeCru(camada); }
        catch { return null; }
    }

    // Não é só `?? ""`: se o LayerToName lançar, a resposta é null (não se sabe).
    public static bool? CamadaSemNome(int camada)
    {
        // An unnamed layer (null or "") gives true. False means it has a name.
        try { return string.IsNullOrEmpty(NomeCru(camada)); }
        catch { return null; }
    }

    // O volume do jogo mora no AudioListener; se a leitura ou a escrita lançar, fica
    // marcado em _volumeQuebrado.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float VolCru() => AudioListener.volume;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void VolCru(float v) => AudioListener.volume = v;

    // Se a leitura lançar, volta 1 (volume cheio).
    public static float Volume
    {
        get
        {
            try { return VolCru(); }
            catch { _volumeQuebrado = true; return 1f; }
        }
        set
        {
            // A failed write is swallowed and only sets the flag. Reading afterwards may still
            // return the old volume.
            try { VolCru(value); }
            catch { _volumeQuebrado = true; }
        }
    }

    // Falso depois que a API de volume lançou alguma vez.
    public static bool VolumeFunciona => !_volumeQuebrado;

    // Id da última sorting layer; null se não houver nenhuma ou se a API lançar.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int? UltimaSortingLayerCru()
    {
        var camadas = SortingLayer.layers;
        if (camadas == null || camadas.Length == 0) return null;
        return camadas[camadas.Length - 1].id;
    }

    public static int? UltimaSortingLayer
    {
        // An exception also gives null, so null alone can't tell "no layers" from "API failed".
        get { try { return UltimaSortingLayerCru(); } catch { return null; } }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Il2CppReferenceArray<Collider2D> TodosCru(Vector2 p)
        => Physics2D.OverlapPointAll(p);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int NonAllocCru(Vector2 p, Il2CppReferenceArray<Collider2D> buf)
        => Physics2D.OverlapPointNonAlloc(p, buf, -5);

    // Tamanho padrão do buffer de colliders por ponto.
    private const int MaxCapDecPonto = 32;

    /// <summary>
    /// Sizes of zero or less become 1, so a zero-length or negative-size array is never built.
    /// </summary>
    public static Il2CppReferenceArray<Collider2D> NovoBuffer(int tamanho = MaxCapDecPonto) =>
        new Il2CppReferenceArray<Collider2D>(Math.Max(1, tamanho));

    // Quantos colliders há no ponto: OverlapPointNonAlloc devolve a contagem e trunca no
    // tamanho do buffer. Se lançar, volta 0.
    public static int PontosEm(Vector2 p, Il2CppReferenceArray<Collider2D> buf)
    {
        if (buf == null) return 0;
        // The count stops at buf.Length: with 40 overlaps and a 32-slot buffer it returns 32.
        // Slots past the count keep whatever earlier calls left there.
        try { return NonAllocCru(p, buf); }
        catch { return 0; }
    }

    // A versão *all* (lista nova a cada chamada): no Android passa pelo buffer fixo e
    // copia pra uma lista do tamanho exato, igual ao OverlapPointAll que os consumidores
    // já liam.
    public static Il2CppReferenceArray<Collider2D> TodosEm(Vector2 p)
    {
        if (!Plataforma.Android)
        {
            try { return TodosCru(p); }
            catch { return null; }
        }
        try
        {
            if (_bufTodos == null) _bufTodos = NovoBuffer(MaxCapDecPonto);
            var n = NonAllocCru(p, _bufTodos);
            // Only the first n slots are copied, so leftovers from earlier calls are never
            // returned. If n is 3, the list has length 3.
            var lista = new Il2CppReferenceArray<Collider2D>(Math.Max(0, n));
            for (var i = 0; i < n; i++) lista[i] = _bufTodos[i];
            return lista;
        }
        catch { return null; }
    }
}
