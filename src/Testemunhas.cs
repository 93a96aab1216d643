using System;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Quem viu uma kill: quem estava vivo, fora do duto e dentro do alcance da luz (a dos impostores
/// é a deles) no instante da morte. Com a cena, o alcance é o da nave, as paredes e a tela contam;
/// sem ela, o cálculo é aproximado (sem paredes) e pode rodar fora da thread do jogo.
/// </summary>
public static class Testemunhas
{
    /// <summary>O alcance da luz quando a nave não está à mão.</summary>
    public const float LUZ_PADRAO = 5f;

    public static bool CenaDisponivel(Gravacao g)
    {
        try { return g != null && Palco.Montado && ReferenceEquals(Palco.G, g) && ShipStatus.Instance != null; }
        catch { return false; }
    }

    public static VisaoDaKill QuemViuAproximado(Gravacao g, Ato kill) => Calcular(g, kill, LUZ_PADRAO, 0f, 0f, true);

    /// <summary>Com a cena: o alcance da nave, e quem está fora da tela do jogo fica à parte.</summary>
    public static VisaoDaKill QuemViu(Gravacao g, Ato kill)
    {
        if (!CenaDisponivel(g)) return QuemViuAproximado(g, kill);
        float luz = LUZ_PADRAO, meiaAltura = 3f, aspecto = 16f / 9f;
        try
        {
            var nave = ShipStatus.Instance;
            if (nave.MaxLightRadius > 0.1f && nave.MaxLightRadius < 100f) luz = nave.MaxLightRadius;
            var cam = Camera.main;
            if (cam != null) { meiaAltura = Olhos.ZoomDaVisao; aspecto = cam.aspect; }
        }
        catch { }
        return Calcular(g, kill, luz, meiaAltura, meiaAltura * aspecto, false);
    }

    static VisaoDaKill Calcular(Gravacao g, Ato kill, float luz, float meiaAltura, float meiaLargura, bool aproximado)
    {
        if (g == null || kill == null || kill.Tipo != TipoAto.Kill) return null;
        var v = new VisaoDaKill { T = kill.T, Assassino = kill.A, Vitima = kill.B, Aproximado = aproximado, RaioAproximado = aproximado,
            Fonte = aproximado ? "gravação (sem as paredes)" : "gravação com a cena" };
        if (!JanelaAutomatica.PosicaoDaKill(g, kill, out float kx, out float ky)) return null;
        v.X = kx; v.Y = ky;
        v.OpcoesDeLuzGravadas = g.Opcoes.ContainsKey("CrewLightMod");
        EstadoDoInstante e = null;
        try { e = Instantes.Obter(g)?.EstadoEm(kill.T - 0.01f); } catch { }
        foreach (var p in g.Gente.Values)
        {
            if (p.Id == kill.A || p.Id == kill.B) continue;
            if (e != null && e.Morto(p.Id)) continue;
            if (!g.PosicaoEm(p.Id, kill.T, out float x, out float y)) continue;
            bool duto = e != null && e.Slot(p.Id) >= 0 && e.NoDuto[e.Slot(p.Id)];
            float mult = p.Imp ? g.Opcao("ImpostorLightMod", 1.5f) : g.Opcao("CrewLightMod", 1f);
            if (!(mult > 0.01f) || mult > 10f) mult = 1f;
            float raio = luz * mult, dx = kx - x, dy = ky - y, d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d > raio) continue;
            var t = new Testemunha { Id = p.Id, Impostor = p.Imp, Distancia = d, Raio = raio, DX = dx, DY = dy, NoDuto = duto };
            if (duto) continue;
            // Com a cena, uma parede da nave (a camada Ship) entre o corpo e a pessoa tapa a visão.
            if (!aproximado && Physics2D.Linecast(new Vector2(kx, ky), new Vector2(x, y), LayerMask.GetMask("Ship")).collider != null) { v.AtrasDaParede.Add(t); continue; }
            if (!aproximado && (Math.Abs(dx) > meiaLargura || Math.Abs(dy) > meiaAltura)) v.ForaDaTela.Add(t);
            else v.Viram.Add(t);
        }
        v.Viram.Sort((a, b) => a.Distancia.CompareTo(b.Distancia));
        return v;
    }
}
