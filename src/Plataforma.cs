using System;
using System.IO;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Onde o mod está rodando e o que o aparelho tem: Android ou PC, a pasta do usuário (onde fica a
/// pasta do mod), o explorador de arquivos e o codificador de vídeo.
/// </summary>
public static class Plataforma
{
    static readonly Lazy<bool> _android = new Lazy<bool>(() =>
    {
        try { return OperatingSystem.IsAndroid() || Application.platform == RuntimePlatform.Android; }
        catch { return false; }
    });
    /// <summary>Num Android de verdade. Lido cedo (Toque), então não lança e fica guardado.</summary>
    public static bool Android => _android.Value;
    public static bool Windows => OperatingSystem.IsWindows();

    /// <summary>Dá pra abrir o explorador de arquivos (explorer.exe no caminho).</summary>
    public static bool TemExplorer => !Android && NoCaminho("explorer.exe");
    /// <summary>Dá pra gravar .mp4: PC com o ffmpeg.</summary>
    public static bool TemVideo => !Android && (NoCaminho("ffmpeg") || NoCaminho("ffmpeg.exe"));

    static string _pasta, _origem;
    static bool _gravavel;

    /// <summary>A pasta que contém a do mod. No PC, o perfil do usuário; no Android, a primeira
    /// candidata que aceitou uma escrita.</summary>
    public static string PastaDoUsuario { get { Escolher(); return _pasta; } }
    /// <summary>De onde PastaDoUsuario veio.</summary>
    public static string Origem { get { Escolher(); return _origem; } }
    public static bool TemPastaGravavel { get { Escolher(); return _gravavel; } }

    static void Escolher()
    {
        if (_pasta != null) return;
        if (!Android)
        {
            _pasta = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _origem = "perfil do usuário";
            _gravavel = true;
            return;
        }
        // No Android: a pasta do launcher, a do app e a do BepInEx, nessa ordem.
        var candidatas = new (Func<string> Pasta, string Nome)[]
        {
            (() => Environment.GetEnvironmentVariable("STAR_DATA_PATH"), "STAR_DATA_PATH"),
            (() => Application.persistentDataPath, "persistentDataPath"),
            (() => BepInEx.Paths.ConfigPath, "Paths.ConfigPath"),
        };
        foreach (var (pasta, nome) in candidatas)
        {
            string p = null;
            try { p = pasta(); } catch { }
            if (string.IsNullOrEmpty(p) || !Gravavel(p)) continue;
            _pasta = p; _origem = nome; _gravavel = true;
            return;
        }
        // Nenhuma aceitou: a primeira que existir, sem escrever nada.
        _pasta = Application.persistentDataPath ?? "";
        _origem = "nenhuma gravável";
        _gravavel = false;
    }

    static bool Gravavel(string pasta)
    {
        try
        {
            Directory.CreateDirectory(pasta);
            string teste = Path.Combine(pasta, ".pribetia-teste");
            File.WriteAllText(teste, "ok");
            File.Delete(teste);
            return true;
        }
        catch { return false; }
    }

    static bool NoCaminho(string programa)
    {
        try
        {
            foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                if (d.Length > 0 && File.Exists(Path.Combine(d, programa))) return true;
        }
        catch { }
        return false;
    }
}
