using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// A lista de jogadores do replay, no estilo da LISTA DE TAREFAS: uma caixa
/// só, recolhível por um cabeçalho, com linhas discretas. Um retângulo verde
/// na esquerda da linha marca a câmera por dentro, e o selecionado fica numa
/// caixa de fundo mais clara. Acima das linhas que cabem rola a roda do mouse
/// (ou o dedo, no celular).
/// </summary>
public static class PainelJogadores
{
    /// <summary>Aberta? Começa aberta.</summary>
    public static bool Aberto = true;

    /// <summary>Linhas a pular no topo (a roda do mouse, em cima da lista).</summary>
    private static int _rolagem;
    // Rola pelo próprio dedo quando tem mais gente que linhas.
    private static readonly Rolagem _rolDedo = new Rolagem();

    /// <summary>
    /// Bounds both the pool size and the number of rows drawn at once.
    /// </summary>
    private const int MAX = 18;
    private const float CAB_PC = 50f;
    private const float LINHA_PC = 46f;
    private const float LARGURA = 380f;
    // A escala (e o alvo do dedo no celular) é da camada em que desenha.
    private static Camada _cam;
    private static float E => _cam == null ? 1f : _cam.E;
    /// <summary>
    /// On mobile the header and rows are at least Toque.Alvo screen pixels tall, in layer units.
    /// With Alvo 96 and E 1.5 a row is 64 instead of 46.
    /// </summary>
    private static float CAB => Toque.Celular ? Mathf.Max(CAB_PC, Toque.Alvo / E) : CAB_PC;
    private static float LINHA => Toque.Celular ? Mathf.Max(LINHA_PC, Toque.Alvo / E) : LINHA_PC;

    private static Caixa _borda, _fundo, _cabeca, _barraRol;
    private static Rotulo _titulo;
    private static Icone _seta;
    // Pool fixa: por linha, 3 caixas, 2 textos NATIVOS, 1 boneco e 1 ícone.
    private const int LINHAS = 4, PONTOS = 18; // as assombrações: 4 linhas × 18 pontos
    private static readonly Caixa[] _lFundo = new Caixa[MAX], _lPov = new Caixa[MAX], _lPonto = new Caixa[MAX];
    private static readonly IconeDeJogador[] _lBoneco = new IconeDeJogador[MAX];
    private static readonly Rotulo[] _lNome = new Rotulo[MAX], _lEstado = new Rotulo[MAX];
    private static readonly Icone[] _lPapel = new Icone[MAX];
    // O que ocupa a tela agora: o clique usa a mesma posição do desenho.
    public static Rect Ret, RetCabeca;
    private static readonly Rect[] _lR = new Rect[MAX];
    private static readonly int[] _lId = new int[MAX];

    // Pontos das assombrações: uma linha pontilhada sai de cada fantasma
    // até quem ele assombra.
    private static readonly Caixa[] _assombro = new Caixa[LINHAS * PONTOS];

    // O título só é refeito quando o número de jogadores muda.
    private static string _tituloTxt;
    /// <summary>
    /// -1 forces the first build, since the player count is never negative.
    /// </summary>
    private static int _tituloN = -1;

    private static bool _anotouCabeca;

    /// <summary>
    /// Must run before Desenhar; every pool slot is created here once and then shown or hidden each
    /// frame.
    /// </summary>
    public static void Criar(Camada c)
    {
        _cam = c;
        _borda = c.NovaCaixa(); _fundo = c.NovaCaixa(); _cabeca = c.NovaCaixa();
        _titulo = c.NovoRotulo(); _titulo.FonteNativa = true;
        _seta = new Icone(c);
        for (int i = 0; i < MAX; i++)
        {
            _lFundo[i] = c.NovaCaixa(); _lPov[i] = c.NovaCaixa(false); _lPonto[i] = c.NovaCaixa();
            _lBoneco[i] = new IconeDeJogador(c);
            _lNome[i] = c.NovoRotulo(false); _lNome[i].FonteNativa = true;
            _lPapel[i] = new Icone(c);
            _lEstado[i] = c.NovoRotulo(); _lEstado[i].FonteNativa = true;
        }
        _barraRol = c.NovaCaixa();
        for (int i = 0; i < _assombro.Length; i++) _assombro[i] = c.NovaCaixa();
    }

    /// <summary>As assombrações: de cada fantasma presente até o vivo que ele
    /// assombra, uma linha de pontos (no máximo LINHAS linhas); o resto some.</summary>
    private static void DesenharAssombros(Gravacao g, float t)
    {
        int usadas = 0;
        if (g != null && g.Assombros.Count > 0)
        {
            foreach (var fantasma in Palco.Lista)
            {
                if (usadas >= LINHAS) break;
                if (!fantasma.Morto || !fantasma.Presente || fantasma.Pc == null) continue;
                int alvoId = g.AssombrandoEm(fantasma.Id, t);
                if (alvoId < 0) continue;
                var alvo = Palco.Achar(alvoId);
                if (alvo == null || alvo.Pc == null || alvo.Morto || !alvo.Presente) continue;
                Vector2 de, ate;
                try
                {
                    // E is held at 0.01 or above so the division never hits zero.
                    float escala = Mathf.Max(0.01f, E);
                    de = Toque.ParaProjeto((Vector2)CameraDoMundo.MundoParaTela(fantasma.Pc.transform.position)) / escala;
                    ate = Toque.ParaProjeto((Vector2)CameraDoMundo.MundoParaTela(alvo.Pc.transform.position)) / escala;
                }
                catch { continue; }
                var cor = new Color(0.78f, 0.7f, 1f, 0.75f);
                for (int k = 0; k < PONTOS; k++)
                {
                    // (k + 0.5) / 18 centres each dot in its segment, so the first dot sits 1/36
                    // of the way and neither end point is covered.
                    var p = Vector2.Lerp(de, ate, (k + 0.5f) / PONTOS);
                    _assombro[usadas * PONTOS + k].Por(new Rect(p.x - 2f, p.y - 2f, 4f, 4f), cor);
                }
                usadas++;
            }
        }
        // Hides every unused dot, all 72 when no line was drawn.
        for (int i = usadas * PONTOS; i < _assombro.Length; i++) _assombro[i].Esconder();
    }

    /// <summary>Desenha a lista: cabeçalho, linhas visíveis e a barra de
    /// rolagem, que só aparece quando a lista estoura.</summary>
    public static void Desenhar(Gravacao g, float x, float topo, float fundoMax,
        Vector2 mouse, List<Rect> areas)
    {
        // Cleared each frame so a click after a skipped or collapsed draw cannot hit a stale row.
        Ret = default; RetCabeca = default;
        for (int i = 0; i < MAX; i++) _lR[i] = default;

        int total = Palco.Lista.Count;
        // Rows that fit. With topo 100, fundoMax 600, CAB 50 and LINHA 46: (500 − 60) / 46 = 9.56,
        // giving 9. The Max with CAB keeps a tiny space at −10, which floors to −1 and clamps to
        // 0.
        int cab = Mathf.Clamp(
            Mathf.FloorToInt((Mathf.Max(CAB, fundoMax - topo) - CAB - 10f) / LINHA),
            0, MAX);
        int linhas = Aberto ? Mathf.Min(cab, total) : 0;
        if (Toque.Celular)
        {
            // O lugar do dedo é guardado num float; _rolagem continua inteiro
            // porque linha pela metade não dá.
            float altura = LINHA * E; // a linha em pixel de tela
            // The finger range is the hidden rows times the row height in screen pixels.
            _rolDedo.Atualizar(ToqueNaUi.SemEscala(
                new Rect(x, topo + CAB, LARGURA, linhas * LINHA), _cam), Mathf.Max(0, total - linhas) * altura);
            // The finger offset is rounded back to whole rows: 150 px with 69 px rows gives 2.
            _rolagem = Mathf.RoundToInt(_rolDedo.Valor / Mathf.Max(1f, altura));
        }
        // Rolar only bounds the low end; this caps the top. With 20 players and 9 rows the most is
        // 11.
        _rolagem = Mathf.Clamp(_rolagem, 0, Mathf.Max(0, total - linhas));
        // The 10 px bottom margin exists only when rows are shown.
        float altTotal = CAB + (linhas > 0 ? linhas * LINHA + 10 : 0);
        var fundo = new Rect(x, topo, LARGURA, altTotal);
        Ret = fundo;
        areas.Add(fundo);
        _borda.Por(new Rect(fundo.x - 2f, fundo.y - 2f, fundo.width + 4f, fundo.height + 4f),
            Nativo.BordaPainel);
        _fundo.Por(fundo, Nativo.Painel);

        // Cabeçalho (recolhe/abre)
        var cabeca = new Rect(fundo.x, fundo.y, fundo.width, CAB);
        RetCabeca = cabeca;
        bool hover = Toque.Celular ? Toque.TemPonteiro && cabeca.Contains(mouse) : cabeca.Contains(mouse);
        if (Toque.Celular) ToqueNaUi.Registrar(cabeca, _cam);
        _cabeca.Por(new Rect(cabeca.x + 4f, cabeca.y + 4f, cabeca.width - 8f, cabeca.height - 8f),
            hover ? Nativo.LinhaHover : new Color(1f, 1f, 1f, 0.03f));
        // Rebuilt only when the count changes, so no new string is made each frame.
        if (total != _tituloN || _tituloTxt == null)
        {
            _tituloN = total;
            _tituloTxt = "JOGADORES  <color=#b6bed0><size=80%>" + total + "</size></color>";
        }
        _titulo.Por(new Rect(cabeca.x + 18f, cabeca.y, cabeca.width - 70f, cabeca.height),
            _tituloTxt, 26f, Color.white, TextAlignmentOptions.Left);
        _seta.Por(new Rect(cabeca.xMax - 44, cabeca.y + 12f, 26f, 26f),
            Nativo.SpriteDe(Aberto ? Nativo.Glifo.SetaCima : Nativo.Glifo.SetaBaixo),
            new Color(1f, 1f, 1f, hover ? 1f : 0.75f));

        // Logged once per recording; Esquecer lets it log again.
        if (!_anotouCabeca)
        {
            _anotouCabeca = true;
            Plugin.Registro.LogInfo("[replay] lista de jogadores (estilo lista de tarefas) à esquerda: "
                + total + " jogador(es), " + cab + " linha(s) cabem");
        }

        var revelar = TelaReplay.Revelar;
        var estats = TelaReplay.EstatisticasDaPartida;
        float tg = Tocador.T;
        DesenharAssombros(g, tg);

        for (int i = 0; i < MAX; i++)
        {
            int idx = _rolagem + i;
            if (i >= linhas || idx >= total)
            { _lFundo[i].Esconder(); _lPov[i].Esconder(); _lPonto[i].Esconder(); _lBoneco[i].Esconder(); _lNome[i].Esconder(); _lPapel[i].Esconder(); _lEstado[i].Esconder(); continue; }
            var a = Palco.Lista[idx];
            // Rows are 8 px narrower when the scroll bar shows, leaving room for the bar at xMax −
            // 12.
            var r = new Rect(fundo.x + 8f, fundo.y + CAB + i * LINHA, fundo.width - (total > linhas ? 24f : 16f), LINHA - 4);
            _lR[i] = r; _lId[i] = a.Id;
            bool sel = Olhos.Selecionado == a.Id;
            bool pov = !Olhos.Livre && Olhos.Pov == a.Id;
            bool emCima = Toque.Celular ? Toque.TemPonteiro && r.Contains(mouse) : r.Contains(mouse);
            if (Toque.Celular) ToqueNaUi.Registrar(r, _cam);
            _lFundo[i].Por(r, sel ? Nativo.Selecao : emCima ? Nativo.LinhaHover : Nativo.Linha);
            _lPov[i].Por(new Rect(r.x, r.y + 6f, 5f, r.height - 12f), Nativo.Verde, pov);

            // Boneco: 34px à esquerda, centralizado na linha; sem ele, o ponto da cor.
            var mosca = new Rect(r.x + 12f, r.y + 2f, 34f, r.height - 4f);
            // Por reports whether the figure was drawn; the colour dot appears only when it was
            // not.
            bool ehCrica = _lBoneco[i].Por(mosca, a);
            _lPonto[i].Por(new Rect(mosca.center.x - 10f, mosca.center.y - 10f, 20f, 20f),
                Textos.CorDoJogador(a.P.Cor), !ehCrica);

            bool vivo = a.Morto, saiu = !a.Presente;
            string estado = "";
            // SAIU wins over the death labels.
            if (saiu) estado = "SAIU";
            else if (vivo)
            {
                estado = "MORTO";
                // Expulso pela votação, a partir do instante da expulsão.
                try
                {
                    var stat = estats != null ? estats.Jogador(a.Id) : null;
                    // A NaN death time means no time is known. Ejection shows from one second
                    // before it: a death at 120 reads EJETADO from 119.
                    if (stat != null && stat.Causa == CausaDaMorte.Ejetado
                        && !float.IsNaN(stat.Morte) && tg >= stat.Morte - 1f)
                        estado = "EJETADO";
                }
                catch { }
            }
            // 86 for labels over five letters (EJETADO), 64 for SAIU and MORTO.
            float larEstado = estado.Length > 0 ? (estado.Length > 5 ? 86 : 64) : 0f;
            // The role shows only when roles are revealed or the camera is inside that player.
            var papel = revelar || pov ? IconesDePapel.De(a.P.Papel) : null;
            // The layout runs right to left: state, then role, and the name takes what is left.
            float rightX = r.xMax - 10f;
            if (larEstado > 0)
            {
                _lEstado[i].Por(new Rect(rightX - larEstado, r.y, larEstado, r.height),
                    estado, 15, Nativo.Mudo, TextAlignmentOptions.Right);
                rightX -= larEstado + 6f;
            }
            else _lEstado[i].Esconder();
            if (papel != null)
            {
                var rr = new Rect(rightX - 30f, r.y + (r.height - 30f) / 2f, 30f, 30f);
                _lPapel[i].Por(rr, papel, a.P.Imp ? Nativo.Vermelho : Nativo.Ciano);
                rightX = rr.x - 6f;
            }
            else _lPapel[i].Esconder();

            Color corNome = sel ? Nativo.Amarelo : Color.white;
            // Dead or departed names are muted; an impostor turns red only when revealed and not
            // selected.
            if (vivo || saiu) corNome = sel ? new Color(0.85f, 0.75f, 0.35f, 1f) : Nativo.Mudo;
            else if (a.P.Imp && revelar && !sel) corNome = Nativo.Vermelho;
            string nome = Textos.Limpo(a.P.Nome, 18);
            if (vivo && !saiu && g != null && g.Assombros.Count > 0)
            {
                int alvoId = g.AssombrandoEm(a.Id, tg);
                var alvo = alvoId >= 0 ? Palco.Achar(alvoId) : null;
                if (alvo != null) nome += "  <size=72%><color=#c8b4ff>assombrando "
                    + Textos.Limpo(alvo.P.Nome, 14) + "</color></size>";
            }
            // At least 20 wide, so a crowded row still gets a name box.
            _lNome[i].Por(new Rect(mosca.xMax + 10f, r.y, Mathf.Max(20f, rightX - mosca.xMax - 14f), r.height),
                nome, 22, corNome, TextAlignmentOptions.Left);
        }

        // Barra de rolagem: só indica a posição, não dá para arrastar.
        if (Aberto && total > linhas && linhas > 0)
        {
            float verLargura = linhas * LINHA - 4f;
            float bx = fundo.y + CAB;
            // The thumb is sized by the visible share and is at least 24. Nine 46-px rows give
            // 410; with 20 players the thumb is 410 × 9 / 20 = 184.5.
            float track = Mathf.Max(24f, verLargura * linhas / total);
            // At the largest scroll (total − linhas) the thumb sits at the bottom of the track.
            float pos = bx + (verLargura - track) * _rolagem / Mathf.Max(1f, total - linhas);
            _barraRol.Por(new Rect(fundo.xMax - 12f, pos, 6f, track), new Color(1f, 1f, 1f, 0.45f));
        }
        else _barraRol.Esconder();
    }

    /// <summary>Clique em um jogador: ver para ele.</summary>
    public static bool Clique(Vector2 mouse)
    {
        // Outside the panel the click passes on; anywhere inside it is consumed, padding included.
        if (Ret.width <= 0 || !Ret.Contains(mouse)) return false;
        if (RetCabeca.Contains(mouse))
        { Aberto = !Aberto; Nativo.Clique(); Plugin.Registro.LogInfo("[replay] lista de jogadores " + (Aberto ? "aberta" : "recolhida")); return true; }
        for (int i = 0; i < MAX; i++)
        {
            if (_lR[i].width <= 0) continue;
            if (_lR[i].Contains(mouse))
            {
                int id = _lId[i];
                var ator = Palco.Achar(id);
                // Still consumed, so the click does not fall through to the world.
                if (ator == null) return true; // saiu entre o desenho e o clique
                Nativo.Clique();
                // Clicks cycle: select, then view from that player, then free the camera.
                if (Olhos.Selecionado == id && !Olhos.Livre && Olhos.Pov == id)
                    Olhos.CameraLivre();   // o mesmo jogador de novo = largar a câmera
                else if (Olhos.Selecionado == id)
                    Olhos.VerJogador(id);  // segundo clique = ver dela
                else
                    Olhos.Selecionar(id);  // primeiro clique = selecionar
                return true;
            }
        }
        return true;
    }

    /// <summary>Roda do mouse em cima da lista: rola três linhas.</summary>
    public static bool Rolar(Vector2 mouse, float roda)
    {
        if (!Aberto || Ret.width <= 0 || !Ret.Contains(mouse) || Mathf.Abs(roda) < 0.01f) return false;
        // A positive wheel moves toward the top. Only the low end is bounded here; Desenhar caps
        // the high end.
        _rolagem += roda > 0 ? -3 : 3;
        _rolagem = Mathf.Max(0, _rolagem);
        return true;
    }

    /// <summary>Esquecer a lista ao trocar de gravação: volta pelo topo.</summary>
    public static void Esquecer()
    {
        _rolagem = 0;
        _tituloTxt = null; _tituloN = -1;
        _anotouCabeca = false;
        // The finger offset is only kept on mobile, so it is only reset there.
        if (Toque.Celular) { _rolDedo.Parar(); _rolDedo.Valor = 0f; }
        Ret = default;
        RetCabeca = default;
    }
}
