using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using AmongUs.GameOptions;
using Anfitriao;
using UnityEngine;
using Xunit;

namespace PribeTia.Testes;

// A partida de exemplo (exemplo/partida.txt) vista pelo replay: Bruno mata Céu em 5,5 s e foge pelo
// duto (6–8 s), Dani vira Edu de 13 a 15 s, a reunião vai de 17 a 22 s e ejeta Bruno, fim em 31 s.
public class Replay
{
    static void Perto(Vector2 esperado, Vector3 real) => Assert.True(Vector2.Distance(esperado, real) < 0.05f, esperado + " ≠ " + real);

    [Fact]
    public void AssistirAbreOFreeplayNoMapaTocaComoGravadoESairDevolveAsOpcoes()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        // As opções do usuário são as da sala dele.
        var sala = (IGameOptions)GameOptionsManager.Instance.normalGameHostOptions;
        sala.SetFloat(FloatOptionNames.KillCooldown, 40f);

        Sessao.Assistir("Tripulante");
        Assert.Equal(2, AmongUsClient.Instance.TutorialMapId);
        Assert.Equal(6, Palco.Lista.Count);
        Assert.Equal(25f, GameOptionsManager.Instance.CurrentGameOptions.GetFloat(FloatOptionNames.KillCooldown));

        var g = Tocador.G;
        Sessao.Esperar(() => Tocador.T > 1.5f);
        foreach (var a in Palco.Lista.Where(a => a.Presente))
        {
            Assert.True(g.PosicaoEm(a.Id, Tocador.T, out float x, out float y));
            Perto(new Vector2(x, y) - (g.PosicaoDoPe ? a.Pe : Vector2.zero), a.Pc.transform.position);
        }
        Sessao.Esperar(() => Tocador.T > 5.7f);
        Assert.Equal(Palco.Achar(2).Pc.PlayerId, UnityEngine.Object.FindObjectsOfType<DeadBody>().Single().ParentId);

        // A reunião na tela do jogo, com os votos e o chat até agora.
        Assert.True(Sessao.Esperar(() => Tocador.T > 21.2f, 30));
        Assert.True(Sessao.Mostra("chamada por Ana"));
        Assert.True(Sessao.Mostra("Ana votou em Bruno"));
        Assert.True(Sessao.Mostra("Bruno: eu estava na elétrica"));
        Assert.True(Sessao.Mostra("ACABAR VOTAÇÃO"));

        Assert.True(Sessao.Esperar(() => !Tocador.Tocando, 20));
        Motor.Quadros(10);
        Assert.True(Sessao.Mostra("Vitória"));
        Assert.True(Sessao.Mostra("A tripulação venceu · impostores eliminados"));
        Sessao.SairDoReplay();
        Assert.Equal(40f, GameOptionsManager.Instance.CurrentGameOptions.GetFloat(FloatOptionNames.KillCooldown));
        sala.SetFloat(FloatOptionNames.KillCooldown, 25f);
    }

    [Fact]
    public void EscNaTelaDeCarregamentoCancela()
    {
        // Uma partida longa, pra leitura durar.
        var linhas = Partidas.Filme(2, Partidas.Polus, 1, 0).ToList();
        for (int q = 1; q < 60000; q++) linhas.Add("{\"t\":" + (q / 10f).ToString(System.Globalization.CultureInfo.InvariantCulture) + ",\"q\":[[0," + q % 300 + ",0,0,-1],[1,0,0,0,-1],[2,100,0,0,-1]]}");
        Partidas.Criar("2026-12-02_20-00-00", linhas.ToArray());
        Sessao.AbrirNaAba("HISTÓRICO");
        Sessao.Esperar(() => Sessao.Mostra("99:59"));
        Sessao.Clicar("Polus  ·  99:59");
        Sessao.Clicar("ASSISTIR");
        Sessao.Esperar(() => false, 1);
        Sessao.Clicar("ASSISTIR");
        Assert.True(Carregando.PodeCancelar);
        Sessao.Tecla(KeyCode.Escape);
        Assert.False(Carregando.Visivel);
        Assert.True(Sessao.Esperar(() => !Controle.Ocupado, 60));
        Motor.Quadros(30);
        Assert.False(Palco.Montado);
        Assert.True(Sessao.Mostra("REPLAYS"));
    }

    [Fact]
    public void PausaPassoEventoVelocidadeEPularReunioes()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Sessao.Tecla(KeyCode.Space);
        Assert.False(Tocador.Tocando);
        float t = Tocador.T;
        Motor.Quadros(30);
        Assert.Equal(t, Tocador.T);

        // ] anda um passo da grade de 0,1 s.
        Sessao.Tecla(KeyCode.RightBracket);
        Assert.InRange(Tocador.T - t, 0.001f, 0.1001f);
        Assert.Equal(Math.Round(Tocador.T, 1), Tocador.T, 3);

        // . vai pra 2 s antes da próxima kill; → anda 5 s.
        Sessao.Tecla(KeyCode.Period);
        float kill = Tocador.G.Atos.First(a => a.Tipo == TipoAto.Kill).T;
        Assert.Equal(kill - 2f, Tocador.T, 2);
        Sessao.Tecla(KeyCode.RightArrow);
        Assert.Equal(kill + 3f, Tocador.T, 2);

        Sessao.Tecla(KeyCode.UpArrow);
        Assert.Equal(2f, Tocador.Vel);
        Assert.True(Sessao.Mostra("2x"));

        // Pulando as reuniões, o tempo que entra na de 17 s cai no fim dela.
        Sessao.BotaoReplay();
        Sessao.Clicar("PULAR REUNIÕES");
        Sessao.BotaoReplay();
        Sessao.Tecla(KeyCode.Space);
        var vistos = new List<float>();
        Assert.True(Sessao.Esperar(() => { vistos.Add(Tocador.T); return Tocador.T > 22.5f; }, 20));
        Assert.DoesNotContain(vistos, v => v > 17.2f && v < 22f);
        Assert.Null(UnityEngine.Object.FindObjectOfType<MeetingHud>());
        Sessao.BotaoReplay();
        Sessao.Clicar("PULAR REUNIÕES");
        Sessao.SairDoReplay();
    }

    [Fact]
    public void OlharEmVoltaSeguirVisaoHudCameraLivreCartaoDestaquesEH()
    {
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Assert.Equal(0, Olhos.Pov);
        Assert.True(Sessao.Mostra("VISÃO DE Ana"));
        Sessao.Tecla(KeyCode.Space);
        Sessao.Tecla(KeyCode.Period);
        Sessao.Tecla(KeyCode.RightArrow);
        var bruno = Palco.Achar(1);

        // O cartão de Bruno: o papel, a recarga da kill e quem viu a dele.
        var linha = Sessao.Textos().First(p => p.Texto == "Bruno").Retangulo;
        Sessao.Clicar(linha.center.x, linha.center.y);
        Assert.Equal(1, Olhos.Selecionado);
        Assert.True(Sessao.Mostra("Impostor · impostor"));
        Assert.True(Sessao.Mostra("Kill:"));
        Assert.True(Sessao.Mostra("QUEM VIU"));
        // Dani estava atrás de uma parede da nave (exemplo/partida.txt): não viu.
        Assert.True(Sessao.Mostra("QUEM VIU a kill em Céu 0:05: Ana, Fábio*  · atrás da parede: Dani"));
        // A mesma kill no cartão de Céu é a morte dela, e o de Bruno volta a ser a kill.
        var ceu = Sessao.Textos().First(p => p.Texto == "Céu").Retangulo;
        Sessao.Clicar(ceu.center.x, ceu.center.y);
        Assert.True(Sessao.Mostra("QUEM VIU a morte (Bruno) 0:05: Ana, Fábio*  · atrás da parede: Dani"));
        Sessao.Clicar(linha.center.x, linha.center.y);
        Assert.True(Sessao.Mostra("QUEM VIU a kill em Céu 0:05"));

        Sessao.Clicar("SEGUIR");
        Motor.Quadros(60);
        Perto(bruno.Pc.transform.position, Camera.main.transform.position);

        Sessao.Clicar("VER VISÃO");
        Assert.Equal(1, Olhos.Pov);
        Assert.True(Sessao.Mostra("VISÃO DE Bruno"));
        Sessao.Clicar("VER HUD DA PESSOA");
        Motor.Quadros(5);
        Assert.True(HudPessoa.AtivoAgora);
        Assert.True(DestroyableSingleton<HudManager>.Instance.KillButton.gameObject.activeInHierarchy);
        Assert.True(DestroyableSingleton<HudManager>.Instance.PetButton.gameObject.activeSelf);
        // Ana foi gravada com o pet vazio do jogo: a HUD dela não tem o botão do pet.
        var ana = Sessao.Textos().First(p => p.Texto == "Ana").Retangulo;
        Sessao.Clicar(ana.center.x, ana.center.y);
        Sessao.Clicar("VER VISÃO");
        Motor.Quadros(5);
        Assert.Equal(0, Olhos.Pov);
        Assert.False(DestroyableSingleton<HudManager>.Instance.PetButton.gameObject.activeSelf);

        Sessao.Clicar("CÂMERA LIVRE");
        Assert.True(Olhos.Livre);

        // Céu morreu: só aparece com FANTASMAS.
        Assert.False(Palco.Achar(2).Pc.Visible);
        Sessao.BotaoReplay();
        Sessao.Clicar("FANTASMAS");
        Motor.Quadros(2);
        Assert.True(Palco.Achar(2).Pc.Visible);
        Sessao.Clicar("FANTASMAS");

        Sessao.Clicar("DESTAQUES DA PARTIDA");
        Assert.True(Sessao.Esperar(() => Sessao.Mostra("Bruno matou Céu e fugiu pelo duto")));
        Sessao.Tecla(KeyCode.Escape);

        // H: a captura limpa tira a interface e os nomes.
        Sessao.Tecla(KeyCode.H);
        Assert.Equal("CAPTURA LIMPA  ·  H mostra tudo de novo", Sessao.Textos().Single().Texto);
        Sessao.Tecla(KeyCode.H);
        Assert.True(Sessao.Mostra("JOGADORES"));

        // O TAMANHO DA INTERFACE grava só o campo dele: um config.json que não se lê fica como está.
        string cfg = Path.Combine(Sessao.PastaDoMod, "config.json");
        const string meu = "{\n  // escrito à mão\n  \"tamanhoInterface\": \"M\",\n  \"tema\": \"escuro\"\n}\n";
        File.WriteAllText(cfg, meu);
        Sessao.BotaoReplay();
        Sessao.Clicar("G");
        Assert.Equal(2, ConfigDaInterface.Tamanho);
        Assert.Equal(meu, File.ReadAllText(cfg));
        Sessao.Clicar("M");
        File.Delete(cfg);
        Sessao.SairDoReplay();
    }

    [Fact]
    public void AMedidaDaCameraVaiProArquivo()
    {
        // O .cfg da sessão liga [Camera] MedirCamera.
        Partidas.Limpar();
        Partidas.Gravada();
        Sessao.Assistir("Tripulante");
        Motor.Quadros(60);
        Sessao.SairDoReplay();
        var medidas = Directory.GetFiles(Path.Combine(Sessao.PastaDoMod, "medidas"), "camera-*.ndjson");
        Assert.Contains(medidas, f => File.ReadAllText(f).Contains("\"tipo\":\"cabecalho\""));
    }
}

public class RegrasDoReplay
{
    [Fact]
    public void TempoDoClipeETempoDaPartida()
    {
        var cortes = new List<float[]> { new[] { 2f, 5f }, new[] { 10f, 12f } };
        Assert.Equal(1f, Direcao.ParaClipe(cortes, 3f));
        Assert.Equal(4f, Direcao.ParaClipe(cortes, 11f));
        Assert.Equal(-1f, Direcao.ParaClipe(cortes, 7f));
        Assert.Equal(10.5f, Direcao.DoClipe(cortes, 3.5f));
        Assert.Equal(12f, Direcao.DoClipe(cortes, 99f));
        Assert.Equal(2f, Direcao.DoClipe(cortes, -1f));
    }

    [Fact]
    public void AsChavesSeguramEVaoAteASeguinteNoFim()
    {
        var chaves = new List<ChaveDeCamera>
        {
            new ChaveDeCamera { T = 0f, X = 0f, Zoom = 4f, Chegada = ChaveDeCamera.LINEAR },
            new ChaveDeCamera { T = 10f, Modo = ChaveDeCamera.SEGUIR, Alvo = 1, Zoom = 4f, Chegada = ChaveDeCamera.CORTE },
            new ChaveDeCamera { T = 20f, X = 50f, Zoom = 8f },
        };
        PosicaoDe pos = (int id, float t, out float x, out float y) => { x = 10f + t; y = 1f; return id == 1; };
        Assert.True(Direcao.Avaliar(chaves, 5f, pos, 3f, out var q));
        Assert.Equal(0f, q.X);
        // A transição dura 1,2 s e termina na chave seguinte, que segue o alvo.
        Direcao.Avaliar(chaves, 10f - 0.6f, pos, 3f, out q);
        Assert.Equal(0.5f * (10f + 10f), q.X, 3);
        Assert.False(q.Visao);
        Direcao.Avaliar(chaves, 15f, pos, 3f, out q);
        Assert.Equal(25f, q.X);
        Assert.Equal(1, q.Indice);
        // Chegada em corte: segura até a outra.
        Direcao.Avaliar(chaves, 19.9f, pos, 3f, out q);
        Assert.Equal(29.9f, q.X, 3);
        Assert.False(Direcao.Avaliar(new List<ChaveDeCamera>(), 1f, pos, 3f, out _));

        // Escritas e lidas de volta, iguais; uma chave a menos de 0,05 s da anterior sai.
        chaves.Add(new ChaveDeCamera { T = 20.01f });
        var o = new StringBuilder();
        Direcao.Escrever(o, chaves);
        var lidas = new List<ChaveDeCamera>();
        Direcao.Ler(JsonDocument.Parse(o.ToString()).RootElement, lidas, 5);
        Assert.Equal(3, lidas.Count);
        Assert.Equal(new[] { ChaveDeCamera.LIVRE, ChaveDeCamera.SEGUIR, ChaveDeCamera.LIVRE }, lidas.Select(k => k.Modo));
        Assert.Equal(1, lidas[1].Alvo);
        Assert.Equal(8f, lidas[2].Zoom);
    }

    [Fact]
    public void OEstadoDeCadaUmNumInstante()
    {
        var g = Gravacao.Carregar(Partidas.Gravada());
        var inst = Instantes.Obter(g);
        var antes = inst.EstadoEm(5.4f);
        Assert.False(antes.Morto(2));
        var depois = inst.EstadoEm(5.6f);
        Assert.Equal(Instantes.MORTO_KILL, depois.Morte[depois.Slot(2)]);
        Assert.True(depois.Corpo[depois.Slot(2)]);
        Assert.True(inst.EstadoEm(7f).NoDuto[antes.Slot(1)]);
        Assert.False(inst.EstadoEm(8.5f).NoDuto[antes.Slot(1)]);
        Assert.Equal(4, inst.EstadoEm(14f).Transformado[antes.Slot(3)]);
        Assert.Equal(-1, inst.EstadoEm(15.5f).Transformado[antes.Slot(3)]);
        Assert.NotNull(inst.EstadoEm(18f).Reuniao);
        Assert.Equal(Instantes.MORTO_EJETADO, inst.EstadoEm(23f).Morte[antes.Slot(1)]);
        // O corpo de Céu sai com a reunião.
        Assert.False(inst.EstadoEm(23f).Corpo[antes.Slot(2)]);
    }
}
