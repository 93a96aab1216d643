using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PribeTia;

/// <summary>
/// As contas da câmera dirigida: avaliar as chaves num instante, o tempo do clipe contra o da
/// partida, juntar e ler/escrever as chaves, o diretor automático e a câmera que vai no salvo. C#
/// puro: Ler roda na thread de leitura.
/// </summary>
public static class Direcao
{
    /// <summary>Quanto dura uma transição, no fim do trecho entre duas chaves (no máximo metade dele).</summary>
    public const float TRANSICAO = 1.2f;
    /// <summary>Chaves mais perto que isso viram uma.</summary>
    public const float PERTO = 0.05f;

    /// <summary>
    /// O quadro da câmera em t (tempo da partida): segura cada chave e, perto da seguinte, vai até
    /// ela pela chegada da chave (linear, suave ou corte). false sem chaves.
    /// </summary>
    public static bool Avaliar(List<ChaveDeCamera> l, float t, PosicaoDe pos, float zoomVisao, out QuadroDeCamera q)
    {
        q = default;
        if (l == null || l.Count == 0) return false;
        int i = 0;
        for (int k = 0; k < l.Count; k++) if (l[k] != null && l[k].T <= t) i = k;
        var a = l[i];
        if (a == null) return false;
        q = Quadro(a, t, pos, zoomVisao);
        q.Indice = i;
        var b = i + 1 < l.Count ? l[i + 1] : null;
        if (b == null || a.T > t || a.Chegada == ChaveDeCamera.CORTE) return true;
        float dur = Math.Min(TRANSICAO, (b.T - a.T) / 2f);
        float comeco = b.T - dur;
        if (dur <= 0f || t <= comeco) return true;
        float u = (t - comeco) / dur;
        u = a.Chegada == ChaveDeCamera.LINEAR ? Curvas.Em(Curvas.LINEAR, u) : Curvas.Em(Curvas.SUAVE, u);
        var fim = Quadro(b, b.T, pos, zoomVisao);
        // Durante a transição a câmera é livre, entre os dois enquadramentos.
        q.X += (fim.X - q.X) * u;
        q.Y += (fim.Y - q.Y) * u;
        q.Zoom = (float)Math.Exp(Math.Log(Math.Max(0.01f, q.Zoom)) + (Math.Log(Math.Max(0.01f, fim.Zoom)) - Math.Log(Math.Max(0.01f, q.Zoom))) * u);
        q.Visao = false;
        return true;
    }

    static QuadroDeCamera Quadro(ChaveDeCamera k, float t, PosicaoDe pos, float zoomVisao)
    {
        var q = new QuadroDeCamera { X = k.X, Y = k.Y, Zoom = k.Zoom, Hud = k.Hud, Pov = -1 };
        if (k.Modo != ChaveDeCamera.LIVRE && k.Alvo >= 0)
        {
            // Sem a posição do alvo, fica a da chave.
            if (pos != null && pos(k.Alvo, t, out float x, out float y)) { q.X = x; q.Y = y; }
            if (k.Modo == ChaveDeCamera.VISAO) { q.Visao = true; q.Pov = k.Alvo; q.Zoom = zoomVisao; }
        }
        return q;
    }

    /// <summary>As chaves dentro dos cortes, numa lista nova, em ordem de tempo.</summary>
    public static List<ChaveDeCamera> DosCortes(List<ChaveDeCamera> chaves, List<float[]> cortes)
    {
        var r = new List<ChaveDeCamera>();
        if (chaves == null || cortes == null) return r;
        foreach (var k in chaves)
            if (k != null && cortes.Any(c => c != null && c.Length >= 2 && k.T >= c[0] && k.T <= c[1])) r.Add(k);
        return r.OrderBy(k => k.T).ToList();
    }

    /// <summary>Tempo da partida → tempo do clipe (os cortes um atrás do outro); -1 fora dos cortes.</summary>
    public static float ParaClipe(List<float[]> cortes, float t)
    {
        if (cortes == null) return -1f;
        float antes = 0f;
        foreach (var c in cortes)
        {
            if (t >= c[0] - 0.0001f && t <= c[1] + 0.0001f) return antes + Math.Clamp(t - c[0], 0f, c[1] - c[0]);
            antes += c[1] - c[0];
        }
        return -1f;
    }

    /// <summary>Tempo do clipe → tempo da partida (preso ao clipe).</summary>
    public static float DoClipe(List<float[]> cortes, float c)
    {
        if (cortes == null || cortes.Count == 0) return c;
        c = Math.Max(0f, c);
        foreach (var k in cortes)
        {
            float d = k[1] - k[0];
            if (c <= d) return k[0] + c;
            c -= d;
        }
        return cortes[cortes.Count - 1][1];
    }

    /// <summary>Sem nulos, em ordem de tempo, e sem duas chaves a menos de 0,05 s (fica a primeira).</summary>
    public static void Normalizar(List<ChaveDeCamera> chaves)
    {
        if (chaves == null) return;
        var ordem = chaves.Where(k => k != null).OrderBy(k => k.T).ToList();
        chaves.Clear();
        foreach (var k in ordem)
            if (chaves.Count == 0 || k.T - chaves[chaves.Count - 1].T >= PERTO) chaves.Add(k);
    }

    /// <summary>
    /// As chaves automáticas novas juntas às suas: as suas (feitas à mão) ficam, as automáticas
    /// antigas saem, e uma nova perto de uma sua (meio segundo) é descartada.
    /// </summary>
    public static List<ChaveDeCamera> Mesclar(List<ChaveDeCamera> atuais, List<ChaveDeCamera> novos, out int mantidos, out int descartados)
    {
        var r = (atuais ?? new List<ChaveDeCamera>()).Where(k => k != null && !k.Automatica).ToList();
        mantidos = r.Count;
        descartados = 0;
        foreach (var n in novos ?? new List<ChaveDeCamera>())
        {
            if (n == null) continue;
            if (r.Any(k => !k.Automatica && Math.Abs(k.T - n.T) < 0.5f)) { descartados++; continue; }
            r.Add(n);
        }
        Normalizar(r);
        return r;
    }

    /// <summary>
    /// O diretor automático: a visão de quem gravou em cada corte; perto de cada kill, seguir o
    /// assassino até a vítima cair; na reunião, a visão de quem chamou. As chaves são "auto".
    /// </summary>
    public static List<ChaveDeCamera> Automatico(Gravacao g, List<float[]> cortes, bool hud, out string pedido)
    {
        var r = new List<ChaveDeCamera>();
        int kills = 0, reunioes = 0;
        if (g == null || cortes == null || cortes.Count == 0) { pedido = "nada a dirigir"; return r; }
        int eu = g.Gente.ContainsKey(g.Eu) ? g.Eu : g.Gente.Keys.FirstOrDefault();
        ChaveDeCamera Chave(float t, int modo, int alvo, string de) =>
            new ChaveDeCamera { T = t, Modo = modo, Alvo = alvo, Hud = hud && modo == ChaveDeCamera.VISAO, Chegada = ChaveDeCamera.SUAVE, De = "auto-" + de, Zoom = 5.5f };
        foreach (var c in cortes) r.Add(Chave(c[0], ChaveDeCamera.VISAO, eu, "corte"));
        foreach (var a in g.Atos)
        {
            if (!cortes.Any(c => a.T >= c[0] && a.T <= c[1])) continue;
            if (a.Tipo == TipoAto.Kill && a.A >= 0)
            {
                kills++;
                r.Add(Chave(Math.Max(a.T - 3f, CorteDe(cortes, a.T)[0]), ChaveDeCamera.SEGUIR, a.A, "kill"));
                float volta = a.T + 2f;
                if (cortes.Any(c => volta >= c[0] && volta <= c[1])) r.Add(Chave(volta, ChaveDeCamera.VISAO, eu, "depois-da-kill"));
            }
            else if (a.Tipo == TipoAto.ReuniaoOn && a.A >= 0)
            {
                reunioes++;
                r.Add(Chave(a.T, ChaveDeCamera.VISAO, a.A, "reuniao"));
            }
        }
        Normalizar(r);
        pedido = cortes.Count + " corte(s), " + kills + " kill(s), " + reunioes + " reunião(ões), visão de " + g.NomeDe(eu) + (hud ? " com HUD" : "");
        return r;
    }

    static float[] CorteDe(List<float[]> cortes, float t) => cortes.FirstOrDefault(c => t >= c[0] && t <= c[1]) ?? cortes[0];

    /// <summary>A linha da câmera gravada valendo em t (a última até t); null antes da primeira.</summary>
    public static float[] AmostraEm(List<float[]> camera, float t)
    {
        if (camera == null || camera.Count == 0) return null;
        float[] r = null;
        foreach (var c in camera) { if (c == null || c.Length == 0) continue; if (c[0] > t) break; r = c; }
        return r;
    }

    /// <summary>O instante da capa: logo depois da primeira kill nos cortes; sem kill, a primeira
    /// reunião; sem nada, o meio do primeiro corte.</summary>
    public static float InstanteDaCapa(Gravacao g, List<float[]> cortes, out Ato ato, out string porque)
    {
        ato = null;
        porque = "o meio do trecho";
        if (g == null || cortes == null || cortes.Count == 0) return 0f;
        foreach (var a in g.Atos)
        {
            if (a.Tipo != TipoAto.Kill || !cortes.Any(c => a.T >= c[0] && a.T <= c[1])) continue;
            ato = a;
            porque = "a kill de " + g.NomeDe(a.A) + " em " + g.NomeDe(a.B);
            var c0 = CorteDe(cortes, a.T);
            return Math.Min(a.T + 0.5f, c0[1]);
        }
        foreach (var a in g.Atos)
            if (a.Tipo == TipoAto.ReuniaoOn && cortes.Any(c => a.T >= c[0] && a.T <= c[1])) { porque = "a reunião"; return a.T; }
        return (cortes[0][0] + cortes[0][1]) / 2f;
    }

    /// <summary>
    /// A câmera que vai no salvo: a gravada pela pessoa; senão a câmera de verdade da partida nos
    /// cortes; senão a assada dos pontos (uma amostra a cada 0,1 s).
    /// </summary>
    public static List<float[]> CameraDoSalvamento(List<float[]> gravada, Gravacao g, List<ChaveDeCamera> pontos, List<float[]> cortes,
        PosicaoDe pos, float zoomVisao, out bool assada)
    {
        assada = false;
        if (gravada != null && gravada.Count > 0) return gravada.Select(c => (float[])c.Clone()).ToList();
        if (g != null && g.Camera.Count > 0 && !g.CameraAssada && !g.CameraSintetica)
        {
            var real = Trecho.CameraDosCortes(g.Camera, cortes);
            if (real.Count > 0) return real;
        }
        var r = new List<float[]>();
        if (pontos == null || pontos.Count == 0 || cortes == null) return r;
        foreach (var c in cortes)
            for (float t = c[0]; t <= c[1] + 0.0001f; t += Salvar.PASSO_DA_CAMERA)
            {
                if (!Avaliar(pontos, t, pos, zoomVisao, out var q)) continue;
                r.Add(new[] { (float)Math.Round(t, 3), q.Visao ? 1f : 0f, q.X, q.Y, Math.Clamp(q.Zoom, Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX),
                    q.Visao ? q.Pov : -1f, -1f, q.Hud ? 1f : 0f });
            }
        assada = r.Count > 0;
        return r;
    }

    /// <summary>
    /// Depois do PRONTO do EDITAR: o replay aberto fica com os pontos e a câmera do salvo, quando
    /// os cortes são os mesmos; senão continua com os dele.
    /// </summary>
    public static string SincronizarComOSalvo(Gravacao g, List<ChaveDeCamera> pontos, List<float[]> camera, bool assada, bool cortesIguais)
    {
        if (g == null) return "sem replay";
        if (!cortesIguais) return "cortes diferentes: o replay aberto fica com a câmera dele";
        g.CameraDirigida.Clear();
        if (pontos != null) g.CameraDirigida.AddRange(pontos.Where(k => k != null).Select(k => k.Copia()));
        g.Camera.Clear();
        if (camera != null) g.Camera.AddRange(camera);
        g.CameraAssada = assada && g.CameraDirigida.Count > 0 && g.Camera.Count > 0;
        g.CameraSintetica = g.CameraAssada;
        return g.CameraDirigida.Count + " ponto(s) e " + g.Camera.Count + " amostra(s) de câmera" + (g.CameraAssada ? " (assada)" : "");
    }

    /// <summary>Lê a lista "diretor" do trecho: objetos {t, modo, alvo, x, y, zoom, chegada, hud, de}
    /// (ou arrays na mesma ordem); alvo preso a -1..maxId e zoom a 2,2..24.</summary>
    public static void Ler(JsonElement arr, List<ChaveDeCamera> destino, int maxId)
    {
        if (arr.ValueKind != JsonValueKind.Array || destino == null) return;
        foreach (var e in arr.EnumerateArray())
        {
            if (destino.Count >= Gravacao.MAXIMO_ATOS_TRECHO) break;
            float N(string nome, int indice, float padrao)
            {
                JsonElement v = default;
                bool tem = e.ValueKind == JsonValueKind.Object ? e.TryGetProperty(nome, out v)
                    : e.ValueKind == JsonValueKind.Array && indice < e.GetArrayLength() && (v = e[indice]).ValueKind != JsonValueKind.Undefined;
                if (!tem) return padrao;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetSingle(out float f) && float.IsFinite(f)) return f;
                if (v.ValueKind == JsonValueKind.True) return 1f;
                if (v.ValueKind == JsonValueKind.False) return 0f;
                return padrao;
            }
            if (e.ValueKind != JsonValueKind.Object && e.ValueKind != JsonValueKind.Array) continue;
            float t = N("t", 0, float.NaN);
            if (float.IsNaN(t)) continue;
            var k = new ChaveDeCamera
            {
                T = t,
                Modo = Math.Clamp((int)N("modo", 1, 0), ChaveDeCamera.LIVRE, ChaveDeCamera.SEGUIR),
                Alvo = Math.Clamp((int)N("alvo", 2, -1), -1, maxId),
                X = Math.Clamp(N("x", 3, 0), -500f, 500f),
                Y = Math.Clamp(N("y", 4, 0), -500f, 500f),
                Zoom = Math.Clamp(N("zoom", 5, 5.5f), Gravacao.ZOOM_MIN, Gravacao.ZOOM_MAX),
                Chegada = Math.Clamp((int)N("chegada", 6, ChaveDeCamera.SUAVE), ChaveDeCamera.LINEAR, ChaveDeCamera.CORTE),
                Hud = N("hud", 7, 0) >= 0.5f,
            };
            if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("de", out var de) && de.ValueKind == JsonValueKind.String)
                k.De = (de.GetString() ?? ChaveDeCamera.MAO).Length <= 40 ? de.GetString() : ChaveDeCamera.MAO;
            if (k.Modo != ChaveDeCamera.LIVRE && k.Alvo < 0) k.Modo = ChaveDeCamera.LIVRE;
            destino.Add(k);
        }
        Normalizar(destino);
    }

    /// <summary>Escreve as chaves como a lista que Ler lê.</summary>
    public static void Escrever(StringBuilder o, List<ChaveDeCamera> chaves)
    {
        string N(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        o.Append('[');
        bool primeira = true;
        foreach (var k in chaves ?? new List<ChaveDeCamera>())
        {
            if (k == null) continue;
            o.Append(primeira ? "" : ",").Append("{\"t\":").Append(N(k.T)).Append(",\"modo\":").Append(k.Modo).Append(",\"alvo\":").Append(k.Alvo)
             .Append(",\"x\":").Append(N(k.X)).Append(",\"y\":").Append(N(k.Y)).Append(",\"zoom\":").Append(N(k.Zoom))
             .Append(",\"chegada\":").Append(k.Chegada).Append(",\"hud\":").Append(k.Hud ? "true" : "false")
             .Append(",\"de\":").Append(JsonSerializer.Serialize(k.De ?? ChaveDeCamera.MAO)).Append('}');
            primeira = false;
        }
        o.Append(']');
    }
}
