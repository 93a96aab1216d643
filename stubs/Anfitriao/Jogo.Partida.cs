// O jogo simulado joga uma partida online a partir de um roteiro (um arquivo de texto): os
// jogadores com nome, cor, roupa e papel, e, com o tempo, por onde andam e o que fazem. Cada ação
// passa pelo método do jogo que a faz, como numa partida de verdade.
// Não vem de nenhum assembly do jogo: é a parte do jogo que o exemplo e os testes dirigem.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AmongUs.GameOptions;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Anfitriao
{
    public sealed class Roteiro
    {
        public sealed class Jogador
        {
            public int Id, Cor, Nivel = 1;
            public string Nome = "", Papel = "Crewmate", Chapeu, Pele, Visor, Pet, Placa;
            public List<(uint Id, TaskTypes Tipo)> Tarefas = new List<(uint, TaskTypes)>();
        }
        public int Mapa;
        public int Eu, Host = -1;
        public bool Local;
        public readonly List<Jogador> Jogadores = new List<Jogador>();
        public readonly List<(float T, string[] Partes)> Passos = new List<(float, string[])>();

        static readonly CultureInfo CI = CultureInfo.InvariantCulture;

        // Palavras separadas por espaço; "entre aspas" vira uma palavra; # começa um comentário.
        static string[] Partes(string linha)
        {
            var l = new List<string>();
            int i = 0;
            while (i < linha.Length)
            {
                if (char.IsWhiteSpace(linha[i])) { i++; continue; }
                if (linha[i] == '#') break;
                if (linha[i] == '"') { int f = linha.IndexOf('"', i + 1); if (f < 0) f = linha.Length; l.Add(linha.Substring(i + 1, f - i - 1)); i = f + 1; continue; }
                int j = i; while (j < linha.Length && !char.IsWhiteSpace(linha[j])) j++;
                l.Add(linha.Substring(i, j - i)); i = j;
            }
            return l.ToArray();
        }

        public static Roteiro Ler(string texto)
        {
            var r = new Roteiro();
            int n = 0;
            foreach (var bruta in texto.Split('\n'))
            {
                n++;
                var p = Partes(bruta.Trim());
                if (p.Length == 0) continue;
                try
                {
                    switch (p[0])
                    {
                        case "mapa": r.Mapa = int.Parse(p[1], CI); break;
                        case "eu": r.Eu = int.Parse(p[1], CI); break;
                        case "host": r.Host = int.Parse(p[1], CI); break;
                        case "local": r.Local = true; break;
                        case "jogador":
                            var j = new Jogador { Id = int.Parse(p[1], CI), Nome = p[2] };
                            foreach (var kv in p.Skip(3).Select(x => x.Split('=', 2)))
                            {
                                string v = kv.Length > 1 ? kv[1] : "";
                                switch (kv[0])
                                {
                                    case "cor": j.Cor = int.Parse(v, CI); break;
                                    case "nivel": j.Nivel = int.Parse(v, CI); break;
                                    case "papel": j.Papel = v; break;
                                    case "chapeu": j.Chapeu = v; break;
                                    case "pele": j.Pele = v; break;
                                    case "visor": j.Visor = v; break;
                                    case "pet": j.Pet = v; break;
                                    case "placa": j.Placa = v; break;
                                    case "tarefas":
                                        foreach (var tt in v.Split(',', StringSplitOptions.RemoveEmptyEntries))
                                        { var q = tt.Split(':'); j.Tarefas.Add((uint.Parse(q[0], CI), Enum.Parse<TaskTypes>(q[1]))); }
                                        break;
                                    default: throw new FormatException("não conheço " + kv[0]);
                                }
                            }
                            r.Jogadores.Add(j);
                            break;
                        default:
                            float t = float.Parse(p[0], CI);
                            r.Passos.Add((t, p.Skip(1).ToArray()));
                            break;
                    }
                }
                catch (Exception e) { throw new FormatException("roteiro, linha " + n + ": " + e.Message); }
            }
            // Estável: ações no mesmo segundo ficam na ordem do arquivo.
            var ordem = r.Passos.OrderBy(x => x.T).ToList();
            r.Passos.Clear(); r.Passos.AddRange(ordem);
            return r;
        }
    }

    public static partial class Jogo
    {
        static Roteiro _roteiroPedido;

        // Entra numa partida online jogada pelo roteiro (entre quadros, como uma troca de cena).
        public static void JogarPartida(string arquivo) => JogarPartida(Roteiro.Ler(File.ReadAllText(arquivo)));
        public static void JogarPartida(Roteiro r) { _roteiroPedido = r; }

        static void ComecarPartida(Roteiro r) => Cena.Carregar("OnlineGame", () =>
        {
            var c = AmongUsClient.Instance;
            c.NetworkMode = r.Local ? NetworkModes.LocalGame : NetworkModes.OnlineGame;
            c.GameState = U_GameState.Started;
            c.HostId = r.Host >= 0 ? r.Host : r.Eu;
            GameOptionsManager.Instance.CurrentGameOptions.MapId = (byte)r.Mapa;
            MontarNave(r.Mapa);
            MontarPortasEDutos();
            // Como o jogo, limpa as roupas que ninguém usa no começo da partida.
            ShipStatus.Instance.CosmeticsCache.ClearUnusedCosmetics();
            foreach (var j in r.Jogadores)
            {
                var pc = Object.Instantiate(c.PlayerPrefab);
                pc.name = "Player " + j.Nome;
                pc.transform.SetParent(null, false);
                pc.gameObject.SetActive(true);
                pc.PlayerId = (byte)j.Id;
                GameData.Instance.AddDummy(pc);
                var d = pc.Data;
                d.PlayerName = j.Nome; d.PlayerLevel = (uint)j.Nivel;
                d.DefaultOutfit = new NetworkedPlayerInfo.PlayerOutfit
                {
                    PlayerName = j.Nome, ColorId = j.Cor,
                    HatId = j.Chapeu ?? CosmeticsLayer.EMPTY_HAT_ID, SkinId = j.Pele ?? CosmeticsLayer.EMPTY_SKIN_ID,
                    VisorId = j.Visor ?? CosmeticsLayer.EMPTY_VISOR_ID, PetId = j.Pet ?? CosmeticsLayer.EMPTY_PET_ID, NamePlateId = j.Placa ?? "",
                };
                pc.SetName(j.Nome); pc.SetColor(j.Cor);
                DestroyableSingleton<RoleManager>.Instance.SetRole(pc, Enum.Parse<RoleTypes>(j.Papel));
                foreach (var t in j.Tarefas) d.Tasks.Add(new U_TaskInfo { Id = t.Id, TaskType = t.Tipo });
                if (j.Id == r.Eu) PlayerControl.LocalPlayer = pc;
            }
            DestroyableSingleton<HudManager>.Instance.PlayerCam.Target = PlayerControl.LocalPlayer;
            var roteiro = new GameObject("Partida").AddComponent<U_Partida>();
            roteiro.Roteiro = r;
            Anotar("partida " + (r.Local ? "local" : "online") + " no mapa " + r.Mapa + " com " + r.Jogadores.Count + " jogadores");
        });

        // Os dutos, as portas e as paredes da nave (os mesmos em todo mapa do stand-in). As paredes
        // são caixas na camada Ship: de (-3,-1) a (-1,-1), de (-5,0) a (-5,3) e de (1,4) a (4,4).
        static void MontarPortasEDutos()
        {
            var nave = ShipStatus.Instance;
            nave.AllVents = Enumerable.Range(0, 4).Select(i =>
            {
                var v = Filho(nave.gameObject, "Vent" + i).AddComponent<Vent>();
                v.Id = i; v.transform.position = new Vector3(-6 + i * 4, -3, 0);
                return v;
            }).ToArray();
            nave.AllDoors = Enumerable.Range(0, 3).Select(i => Filho(nave.gameObject, "Door" + i).AddComponent<PlainDoor>()).ToArray<OpenableDoor>();
            var paredes = new[] { (new Vector3(-2, -1), new Vector2(2, 0.2f)), (new Vector3(-5, 1.5f), new Vector2(0.2f, 3)), (new Vector3(2.5f, 4), new Vector2(3, 0.2f)) };
            for (int i = 0; i < paredes.Length; i++)
            {
                var parede = Filho(nave.gameObject, "Wall" + i);
                parede.layer = LayerMask.NameToLayer("Ship");
                parede.transform.position = paredes[i].Item1;
                parede.AddComponent<Collider2D>().Tamanho = paredes[i].Item2;
            }
        }

        static void PassoDasCenas()
        {
            if (_roteiroPedido != null) { var r = _roteiroPedido; _roteiroPedido = null; ComecarPartida(r); }
        }
    }

    // O roteiro rodando: os jogadores andam entre os pontos e as ações acontecem na hora marcada.
    public class U_Partida : MonoBehaviour
    {
        public Roteiro Roteiro;
        float _inicio = -1f;
        int _proximo;
        float _fimEm = -1f;
        readonly Dictionary<int, List<(float T, Vector2 P)>> _pontos = new Dictionary<int, List<(float, Vector2)>>();

        static PlayerControl Pc(string id) => PlayerControl.AllPlayerControls.Itens.FirstOrDefault(p => p.PlayerId == byte.Parse(id, CultureInfo.InvariantCulture));
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        void Update()
        {
            if (_inicio < 0)
            {
                _inicio = Time.time;
                foreach (var (t, p) in Roteiro.Passos.Where(x => x.Partes[0] == "em"))
                {
                    int id = int.Parse(p[1], CultureInfo.InvariantCulture);
                    if (!_pontos.TryGetValue(id, out var l)) _pontos[id] = l = new List<(float, Vector2)>();
                    l.Add((t, new Vector2(F(p[2]), F(p[3]))));
                }
            }
            float agora = Time.time - _inicio;
            Andar(agora);
            while (_proximo < Roteiro.Passos.Count && Roteiro.Passos[_proximo].T <= agora)
            {
                var (t, partes) = Roteiro.Passos[_proximo++];
                if (partes[0] != "em") Jogo.Anotar(t.ToString("0.0#", CultureInfo.InvariantCulture) + " s: " + string.Join(" ", partes));
                Fazer(partes);
            }
            foreach (var pc in PlayerControl.AllPlayerControls) if (pc.killTimer > 0) pc.killTimer = Math.Max(0, pc.killTimer - Time.deltaTime);
            var reuniao = MeetingHud.Instance;
            if (_fimEm > 0 && Time.time >= _fimEm) { _fimEm = -1; Jogo.SairDoJogo(DisconnectReasons.ExitGame); }
        }

        void Andar(float agora)
        {
            foreach (var (id, pontos) in _pontos)
            {
                var pc = PlayerControl.AllPlayerControls.Itens.FirstOrDefault(p => p.PlayerId == id);
                if (pc == null || pc.inVent) continue;
                Vector2 a = pontos[0].P;
                for (int i = 0; i < pontos.Count; i++)
                {
                    if (pontos[i].T <= agora) { a = pontos[i].P; continue; }
                    var antes = i > 0 ? pontos[i - 1] : pontos[i];
                    float k = pontos[i].T > antes.T ? (agora - antes.T) / (pontos[i].T - antes.T) : 1f;
                    a = Vector2.Lerp(antes.P, pontos[i].P, k);
                    break;
                }
                Vector2 velha = pc.transform.position;
                if (Math.Abs(a.x - velha.x) > 0.0001f) pc.cosmetics.FlipX = a.x < velha.x;
                pc.transform.position = new Vector3(a.x, a.y, a.y / 1000f);
            }
        }

        void Fazer(string[] p)
        {
            var nave = ShipStatus.Instance;
            switch (p[0])
            {
                case "em": break;
                case "matar": Pc(p[1]).KillTarget(Pc(p[2])); break;
                case "escudo": Pc(p[1]).protectedByGuardian = true; break;
                case "metamorfo": Pc(p[1]).Shapeshift(Pc(p[2])); break;
                case "duto":
                    if (p[2] == "entra") Pc(p[1]).EnterVent(int.Parse(p[3], CultureInfo.InvariantCulture));
                    else Pc(p[1]).ExitVent(int.Parse(p[3], CultureInfo.InvariantCulture));
                    break;
                case "tarefa": Pc(p[1]).CompleteTask(uint.Parse(p[2], CultureInfo.InvariantCulture)); break;
                case "sabotar": nave.Sabotage(Pc(p[1]), p[2]); break;
                case "consertar": nave.Repair(p[1]); break;
                case "portas": nave.AllDoors[int.Parse(p[2], CultureInfo.InvariantCulture)].SetDoorway(p[1] != "fecha"); break;
                case "reuniao":
                    var hud = new GameObject("MeetingHud").AddComponent<MeetingHud>();
                    hud.Caller = Pc(p[1]).PlayerId;
                    hud.ReportedBody = p.Length > 2 ? byte.Parse(p[2], CultureInfo.InvariantCulture) : (byte)255;
                    hud.Emergency = p.Length <= 2;
                    foreach (var corpo in Object.FindObjectsOfType<DeadBody>()) Object.Destroy(corpo.gameObject);
                    break;
                case "falar":
                    DestroyableSingleton<HudManager>.Instance.Chat.AddChat(Pc(p[1]), string.Join(" ", p.Skip(2)));
                    break;
                case "votar": MeetingHud.Instance.CastVote(Pc(p[1]).PlayerId, p[2] == "pular" ? MeetingHud.SKIP : byte.Parse(p[2], CultureInfo.InvariantCulture)); break;
                case "fimdareuniao":
                    var m = MeetingHud.Instance;
                    bool empate = p[1] == "empate";
                    byte fora = empate || p[1] == "ninguem" ? (byte)255 : byte.Parse(p[1], CultureInfo.InvariantCulture);
                    m.Conclude(fora, empate);
                    m.Close();
                    if (fora != 255)
                    {
                        var ex = new GameObject("ExileController").AddComponent<ExileController>();
                        ex.Exiled = fora;
                        var quem = PlayerControl.AllPlayerControls.Itens.FirstOrDefault(x => x.PlayerId == fora);
                        if (quem != null) quem.Data.IsDead = true;
                        Object.Destroy(ex.gameObject);
                    }
                    break;
                case "habilidade":
                    var dono = Pc(p[1]);
                    dono.Data.Role?.UseAbility(dono, p.Length > 3 ? Pc(p[3]) : null, p[2]);
                    if (dono.Data.Role is PhantomRole && p[2] == "sumir") dono.Visible = false;
                    if (dono.Data.Role is PhantomRole && p[2] == "aparecer") dono.Visible = true;
                    break;
                case "assombra": Pc(p[1]).HauntPlayer(Pc(p[2])); break;
                case "tela":
                    if (Minigame.Instance != null) Minigame.Instance.Close();
                    if (MapBehaviour.Instance != null) MapBehaviour.Instance.IsOpen = false;
                    if (p[1] == "tarefa") new GameObject("Minigame").AddComponent<Minigame>().name = "Tarefa " + p[2];
                    else if (p[1] == "mapa") { var mapa = MapBehaviour.Instance ?? new GameObject("Map").AddComponent<MapBehaviour>(); mapa.IsOpen = true; }
                    break;
                case "fim":
                    GameManager.Instance.EndGame(p[1], p.Skip(2).Select(x => byte.Parse(x, CultureInfo.InvariantCulture)).ToArray());
                    _fimEm = Time.time + 2f;
                    break;
                default: throw new InvalidOperationException("roteiro: não conheço " + p[0]);
            }
        }
    }
}
