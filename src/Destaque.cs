/*
 * Plain mutable data holder with text, float timings, an integer score, an optional focus point
 * and collections, and no behavior of its own.
 */
using System.Collections.Generic;
using PribeTia.Vendored;

namespace PribeTia;

public sealed class Destaque
{
    public string Tipo;
    public string Titulo;
    public string Detalhe;
    public float T0, T1, Momento;
    public int Pontos;
    public float FocoX, FocoY;
    public bool TemFoco;
    public bool Aproximado;
    public int PovSugerido = -1;
    /// <summary>
    /// Readonly fixes only the reference, so callers fill these collections in place.
    /// </summary>
    public readonly List<int> Envolvidos = new List<int>();
    public readonly List<string> Etiquetas = new List<string>();
    internal readonly HashSet<object> Chaves = new HashSet<object>();
    internal string Etiqueta;
}
