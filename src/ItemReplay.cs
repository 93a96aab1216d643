using System;

namespace PribeTia;

/// <summary>Um replay salvo da lista.</summary>
public sealed class ItemReplay
{
    public string Pasta, Id;
    public DateTime Quando;
    public int MapId;
    public float Duracao;
    public int Jogadores, Kills;
    /// <summary>
    /// These arrays start empty rather than null, so readers can loop without checking.
    /// </summary>
    public string[] Nomes = Array.Empty<string>();   // pra conferir com o que tá na tela
    public string MeuNome, MeuPapel;      // as colunas da lista: nome e papel

    public string Host;                   // quem montou a partida ou o dono do replay

    public bool EuImpostor;              // era impostor?
    public int MinhasKills;              // kills de quem gravou

    // O índice do dono do momento na gravação; -1 quando não se sabe.
    public int EuIndice = -1;
    public bool TemFilme;
    /// <summary>O erro que travou esta linha da lista.</summary>
    public string Problema;
    /// <summary>O tamanho do arquivo grande.</summary>
    public long Bytes;

    public bool DoOlho;

    public bool Importada;
    public bool DoBelrerenBr;
    public bool Anonima;

    /// <summary>Os nomes já prontos pra busca: minúsculas e sem acento.</summary>
    internal string[] NomesBusca = Array.Empty<string>();

    /// <summary>O que sobrou do nome sem separador nem acento — pesquisa sem espaço.</summary>
    internal string[] NomesCompactos = Array.Empty<string>();
}
