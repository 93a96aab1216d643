namespace PribeTia;

/// <summary>
/// Uma parada da câmera na linha do tempo do player. Ponto de referência, não uma faixa:
/// cada trecho entre duas chaves é uma transição.
/// </summary>
public sealed class ChaveDeCamera
{
    /// <summary>Posição no replay em segundos, a mesma linha do tempo da barra e dos eventos.</summary>
    public float T;

    public int Alvo = -1; // -1 segue o robô; 0..3 trava nele
    public float X;
    public float Y;
    public float Zoom = 5.5f;

    public int Modo; // 0 LIVRE (X,Y,Zoom) 1 VISAO (posição da câmera do robô) 2 SEGUIR (Alvo)
    public const int LIVRE = 0, VISAO = 1, SEGUIR = 2;
    public int Chegada = 1; // uma transição SAINDO desta chave: 0 linear 1 suave 2 corte
    public const int LINEAR = 0, SUAVE = 1, CORTE = 2;
    public bool Hud;

    // O marcador do que fez a chave: "mao" foi criada à mão; o que começa com "auto" é automática.
    public const string MAO = "mao";
    public string De = MAO;
    /// <summary>
    /// The prefix check is ordinal and case-sensitive, so "Auto…" is not automatic, and a null
    /// marker counts as manual.
    /// </summary>
    public bool Automatica => De != null && De.StartsWith("auto", System.StringComparison.Ordinal);

    /// <summary>
    /// A shallow copy is enough because every field is a value type or an immutable string.
    /// </summary>
    public ChaveDeCamera Copia() => (ChaveDeCamera)MemberwiseClone();
}

/// <summary>Onde o jogador id estava no tempo t (da partida).</summary>
public delegate bool PosicaoDe(int id, float t, out float x, out float y);

/// <summary>Um quadro da câmera avaliado das chaves: a chave da vez, a visão de alguém ou um
/// enquadramento livre.</summary>
public struct QuadroDeCamera
{
    public int Indice, Pov;
    public bool Visao, Hud;
    public float X, Y, Zoom;
}
