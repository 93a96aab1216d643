using UnityEngine;

namespace PribeTia;

/// <summary>
/// A câmera que desenha o mundo do jogo (a principal), e quantas vezes ela sumiu e voltou — a régua
/// da câmera compara esses contadores de 30 em 30 segundos.
/// </summary>
public static class CameraDoMundo
{
    static Camera _ultima;
    static bool _ligada;

    /// <summary>A câmera do mundo agora; null sem nenhuma.</summary>
    public static Camera Atual { get { Conferir(); return _ultima; } }
    public static bool Ligada { get { Conferir(); return _ligada; } }
    public static int Ligou { get; private set; }
    public static int Desligou { get; private set; }
    /// <summary>Quantas vezes a câmera foi procurada de novo (a anterior tinha sumido).</summary>
    public static int Varreduras { get; private set; }

    /// <summary>Do mundo para a tela, em pixels (y de baixo).</summary>
    public static Vector3 MundoParaTela(Vector3 mundo)
    {
        var cam = Atual;
        return cam != null ? cam.WorldToScreenPoint(mundo) : mundo;
    }

    static void Conferir()
    {
        if (_ultima == null || _ultima != Camera.main)
        {
            var nova = Camera.main;
            if (!ReferenceEquals(nova, _ultima)) { Varreduras++; _ultima = nova; }
        }
        bool agora = _ultima != null && _ultima.enabled && _ultima.gameObject.activeInHierarchy;
        if (agora != _ligada) { if (agora) Ligou++; else Desligou++; _ligada = agora; }
    }
}
