/*
 * Plain mutable data classes: each item and comment embeds an Autor, and a detail pairs one item
 * with its comment list.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace PribeTia;

// Itens da comunidade: autores, replays publicados, comentários e o detalhe de um item.

public sealed class Autor
{
    public string Puid;
    public string Nome;
    // Quem faz parte da equipe.
    public bool Admin;
}

public sealed class ItemComunidade
{
    public string Id;
    public string Titulo;
    public string CriadoEm;
    /// <summary>
    /// Starts as an empty Autor, so Autor.Nome can be read without a null check unless something
    /// replaces it.
    /// </summary>
    public Autor Autor = new Autor();
    public int MapId;
    public int Curtidas;
    public int Comentarios;
    public int Vistas;
    public float Duracao;
    public bool EuCurti;
    public bool Anonimizado;
    public string[] CurtidoPorAdmin = Array.Empty<string>();
    public bool NomesVermelhos = true;
}

public sealed class Comentario
{
    public string Id;
    public string Texto;
    public string CriadoEm;
    public string RespondeA;
    public int Curtidas;
    public bool EuCurti;
    public Autor Autor = new Autor();
}

public sealed class DetalheComunidade
{
    /// <summary>
    /// Has no default, so it stays null until assigned.
    /// </summary>
    public ItemComunidade Item;
    /// <summary>
    /// Readonly only fixes the list reference; comments can still be added or removed.
    /// </summary>
    public readonly List<Comentario> Comentarios = new();
    public bool PodeApagar;
}
