/*
 * Builds and tears down the replay stage inside Freeplay. Montar clears the previous actors,
 * applies the recording's match options, arms GuardaDoFreeplay and the meeting hooks, and removes
 * Freeplay's players and bodies. It then freezes the local player as a still camera. For each
 * recorded person it spawns a PlayerControl at that person's first recorded position, dresses it,
 * and sets its role, filling Atores and Lista. Only after that does it set Montado and start Olhos
 * and Tocador. Desmontar undoes these steps with each one in its own try, so a failure doesn't
 * stop the rest, and then clears the shared state. Sair adds leaving the game.
 */
using System;
using System.Collections.Generic;
using AmongUs.GameOptions;
using HarmonyLib;
using UnityEngine;

namespace PribeTia;

public static partial class Palco
{
    /// <summary>
    /// Fallback player id, used when GameData has no free id. It is reset to 15 on every Montar and
    /// increases by one each time it is used.
    /// </summary>
    private static int _idReserva = 15;

    public static void Montar(Gravacao g)
    {
        // The signal goes out before the try, so it is published even if mounting fails.
        SinalDoReplay.Publicar(true, "palco montando");
        try
        {
            if (Plataforma.Android) { try { Sentinela.Marcar("assistindo"); } catch { } }
        G = g;
        // A pending EditarProximo is consumed here, so it applies to this mount only.
        Editando = EditarProximo;          // o SALVAR tomou o replay pra editar: grava por cima dele, não um novo
        EditarProximo = null;
        DestravadoPeloUsuario = false;          // cada replay abre trancado
        Atores.Clear(); Lista.Clear();
        // Because of this reset, fallback ids from an earlier replay don't carry over.
        _idReserva = 15;
        Plugin.Registro.LogInfo("[replay] montando o palco: " + g.Gente.Count + " jogadores");
        LogarRede();
        // A failure here is only logged, and mounting continues.
        try { Instantes.Obter(g); }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] instantes: " + e.Message); }
        OpcoesDaPartida.Aplicar(g);                // configurações da partida do replay na partida do jogo (voltam na saída)
        GuardaDoFreeplay.Ligar();               // o Freeplay não revive todo mundo nem recomeça a nave no meio do replay
        try { ReuniaoNativa.Instalar(); }              // os ganchos da ReuniaoNativa (ficam até desmontar)
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] ganchos da reunião: " + e.Message); }
        // Freeplay's players are removed from GameData here, before Nascer asks GameData for free
        // ids.
        TirarBonecosDoFreeplay();
        PrepararEu();
        foreach (var p in g.Gente.Values)
        {
            var a = new Ator { Id = p.Id, P = p };
            // Without an entry in g.Coluna, a.Coluna stays at -1 and PrimeiraPosicao returns the
            // origin.
            int col; if (g.Coluna.TryGetValue(p.Id, out col)) { a.Coluna = col; }
            Vector2 onde = PrimeiraPosicao(g, a);
            a.Pc = Nascer(p, onde);
            // A person whose spawn failed is left out of Atores and Lista, so it has no actor in
            // this replay.
            if (a.Pc == null) { Plugin.Registro.LogWarning("[replay] não nasceu: " + p.Nome); continue; }
            Vestir(a);
            PorPapel(a);
            // Atores keeps one actor per id, and a later person with the same id replaces the
            // earlier entry. Lista keeps every spawned actor in spawn order.
            Atores[p.Id] = a;
            Lista.Add(a);
        }
        ArrumarHud();
        EsconderComputadorDoFreeplay();
        // Clearing the stranger warning set lets those warnings be logged again in each replay.
        _estranhosAvisados.Clear();
        // Vigiar returns at once until this flag is set, so its per-frame checks start only after
        // all actors exist.
        Montado = true;
        Olhos.Iniciar(g);
        Tocador.Iniciar(g);
        Plugin.Registro.LogInfo("[replay] palco montado com " + Lista.Count + " bonecos");
        }
        catch (Exception e)
        {
            // Falha no meio: deixa um rastro no log
            Plugin.Registro.LogWarning("[replay] montar: " + e.Message + "\n" + e.StackTrace);
            AvisoNaTela = "Deu erro montando o replay (veja o log do BepInEx). SAIR fecha o Freeplay.";
            // The flag is set even after a failure, so Vigiar keeps watching and the exit stays
            // reachable. Each follow-up step is wrapped on its own.
            Montado = true;                 // o que deu pra montar fica vigiado; o SAIR aparece
            // This second Ligar may repeat an earlier one; the flag guard inside keeps the
            // originally saved value.
            try { GuardaDoFreeplay.Ligar(); } catch { }
            try { ReuniaoNativa.Instalar(); } catch { }
            try { Olhos.Iniciar(g); } catch (Exception e2) { Plugin.Registro.LogWarning("[replay] olhos: " + e2.Message); }
            try { Tocador.Iniciar(g); } catch (Exception e2) { Plugin.Registro.LogWarning("[replay] tocador: " + e2.Message); }
        }
    }

    // Diagnóstico: o que o Freeplay tem de rede quando o replay monta. Só leitura: não muda nada do jogo.
    private static void LogarRede()
    {
        try
        {
            // A missing client is logged and the method stops there.
            AmongUsClient client = AmongUsClient.Instance;
            if (client == null)
            {
                Plugin.Registro.LogInfo("[replay] rede no Freeplay: AmongUsClient.Instance nulo (sem cliente de rede) — item 5");
                return;
            }
            // Each property is read separately, so a single exception only turns that field into
            // "?" and the rest are still logged.
            string conexao = "?", modo = "?", estado = "?", conectado = "?", hospedeiro = "?";
            // "SIM" here means the connection is null.
            try { conexao = client.connection == null ? "SIM" : "NÃO"; } catch (Exception e) { conexao = "? (" + e.Message + ")"; }
            try { modo = client.NetworkMode.ToString(); } catch { }
            try { estado = client.GameState.ToString(); } catch { }
            try { conectado = client.AmConnected ? "sim" : "não"; } catch { }
            try { hospedeiro = client.AmHost ? "sim" : "não"; } catch { }
            Plugin.Registro.LogInfo("[replay] rede no Freeplay: connection nula = " + conexao + " (NetworkMode " + modo + ", GameState " + estado
                                    + ", AmConnected " + conectado + ", AmHost " + hospedeiro + ") — medida pro JOGAR COMO (item 5); só leitura, nada enviado");
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] rede no Freeplay: " + e.Message);
        }
    }

    // `porque` = "botão Sair" ou o motivo de sistema; vai para o log e para a devolução das opções.
    public static void Desmontar(string porque)
    {
        // Published first, before any teardown step that could throw.
        SinalDoReplay.Publicar(false, "palco desmontado: " + porque);
        try { Salvar.GuardarAntesDeSair(); }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] guardar o SALVAR antes de sair: " + e.Message); }
        // Time scale is put back to normal speed.
        try { Time.timeScale = 1f; }
        catch { }
        try { ReuniaoNativa.Esquecer(); }                  // a reunião volta a ser a nativa
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] encerrar a reunião nativa: " + e.Message); }
        try { HudPessoa.DesligarSetas("palco desmontado"); }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] apagar as setas do duto: " + e.Message); }
        try { BarraDeTarefas.Devolver(); }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] devolver a barra de tarefas: " + e.Message); }
        try { Olhos.Restaurar(); } catch { }
        try { DesancorarHud(); }                          // os AspectPosition voltam para a câmera de antes
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] devolver as âncoras do HUD: " + e.Message); }
        try { PecasDePapel.Devolver(); }
        catch { }
        // `porque` is passed on so the options restore knows why the replay ended.
        try { OpcoesDaPartida.Restaurar(porque); }         // as configurações voltam como estavam antes do replay
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] devolver opções: " + e.Message); }
        // This gives back ShouldCheckForGameEnd and resets the counters. The Harmony patches stay
        // and go inert once Montado is false.
        try { GuardaDoFreeplay.Desligar(); }          // o Freeplay volta a ser o Freeplay
        catch { }
        try { TarefasVisuais.Esquecer(); }
        catch { }
        try { Sons.PararTudo(0f); } catch { }
        // Montado drops only after the restore steps have run, and the actor collections and
        // recording references are cleared right after.
        Montado = false;
        Atores.Clear(); Lista.Clear();
        G = null; Editando = null; AvisoNaTela = null;
        try { Tocador.Esquecer(); } catch { }
        try { TelaReplay.Esquecer(); } catch { }
        try { Salvar.Esquecer(); } catch { }
        try { TelaEditor.Esquecer(); } catch { }
        // Os modos de tela (sem nomes / sem contorno) não passam do desmonte.
        if (Olhos.SemNomes || Olhos.SemContorno)
        {
            Plugin.Registro.LogInfo("[replay] modos de tela zerados na saída (sem nomes=" + Olhos.SemNomes + ", sem contorno=" + Olhos.SemContorno + " sobraram)");
        }
        // Both screen modes are always reset here; the log line above only reports when one was
        // still on.
        Olhos.SemNomes = false; Olhos.SemContorno = false;
        HudPessoa.Invalidar();                          // a próxima pessoa que assistir monta um HUD novo
        // The Android marker cleared here is the one set in Montar.
        if (Plataforma.Android) { try { Sentinela.Limpar("assistindo"); } catch { } }
        Plugin.Registro.LogInfo("[replay] palco desmontado (" + porque + ")");
    }

    public static void Sair()
    {
        // Teardown happens first, so options and hooks are restored before the game is asked to
        // exit.
        Desmontar("botão Sair");
        try { AmongUsClient.Instance.ExitGame(DisconnectReasons.ExitGame); }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] sair: " + e.Message); }
    }

    // Rearruma o HUD do jogo para o replay: âncoras, peças escondidas, o lugar do botão do replay (onde ficava o botão de informações
    // da partida) e a medida dos botões do canto.
    public static void ArrumarHud()
    {
        try
        {
            if (!DestroyableSingleton<HudManager>.InstanceExists) { return; }
            HudManager hud = DestroyableSingleton<HudManager>.Instance;
            HudPessoa.Invalidar();
            // Counts rearrangements, including the ones ConferirHud triggers.
            HudRearrumado++;
            // Passing false means anchoring only happens when the HUD, camera or zoom changed
            // since the last pass.
            AncorarSeMudou(hud, Camera.main, "HUD rearrumado", false);
            hud.SetHudActive(false);                        // HUD do Freeplay escondido
            EsconderPecasDoFreeplay(hud);
            try
            {
                PassiveButton info = hud.MatchInfoButton;
                Camera cam = CameraDoHud(hud);
                if (info != null && cam != null)
                {
                    try
                    {
                        AspectPosition ap = info.GetComponent<AspectPosition>();
                        // The button's anchor is adjusted first, so the position measured below is
                        // current.
                        if (ap != null && ap.parentCam != null) { ap.AdjustPosition(); }
                    }
                    catch { }
                    // The button's world position goes to screen pixels and then to overlay units,
                    // with y flipped because screen y grows upward. Example: the point (960, 540)
                    // on a 1920×1080 screen gives x = 0.5·Camada.W and y = 0.5·Camada.H, and the
                    // button becomes a 160×68 rect centred there. Mathf.Max(1, …) avoids dividing
                    // by zero.
                    Vector3 scr = cam.WorldToScreenPoint(info.transform.position);
                    float x = scr.x / Mathf.Max(1, Screen.width) * Camada.W;
                    float y = (1f - scr.y / Mathf.Max(1, Screen.height)) * Camada.H;
                    LugarDoBotaoReplay = new Rect(x - 80f, y - 34f, 160f, 68f);
                    // The match-info button is hidden only after its spot has been measured.
                    info.gameObject.SetActive(false);
                }
            }
            catch { }
            MedirBotoesDoJogo(hud);
        }
        catch (Exception e) { Plugin.Avisar("[replay] HUD: " + e.Message); }
    }

    // A posição local do mapa, da engrenagem e do chat do HUD do jogo, para o log.
    private static string FileiraDoCanto(HudManager hud)
    {
        string P(Component c)
        {
            try
            {
                if (c == null) { return "-"; }
                Vector3 l = c.transform.localPosition;
                return (c.gameObject.activeInHierarchy ? "" : "desligado ") + "(" + l.x.ToString("0.00") + "; " + l.y.ToString("0.00") + ")";
            }
            catch { return "?"; }
        }
        Component chat = null, eng = null, map = null;
        try { chat = hud.Chat != null ? hud.Chat.chatButton : null; } catch { }
        try { eng = hud.SettingsButton != null ? (Component)hud.SettingsButton.transform : null; } catch { }
        try { map = hud.MapButton; } catch { }
        return "MAPA " + P(map) + " · ENGRENAGEM " + P(eng) + " · CHAT " + P(chat);
    }

    private static void EsconderComputadorDoFreeplay()
    {
        int n = 0;
        try
        {
            foreach (SystemConsole c in UnityEngine.Object.FindObjectsOfType<SystemConsole>())
            {
                if (c == null) { continue; }
                // Only consoles flagged FreeplayOnly are hidden, and n counts them for the log.
                if (c.FreeplayOnly) { c.gameObject.SetActive(false); n++; }
            }
        }
        catch (Exception e) { Plugin.Avisar("[replay] computador do freeplay: " + e.Message); }
        Plugin.Registro.LogInfo("[replay] consoles do Freeplay escondidos: " + n);
    }

    private static Vector2 PrimeiraPosicao(Gravacao g, Ator a)
    {
        int col = a.Coluna;
        if (col < 0) { return Vector2.zero; }           // sem coluna na gravação: nasce no ponto zero
        // Returns the first frame where the person's column isn't marked Gravacao.AUSENTE.
        // Example: if frames 0 and 1 are absent, X[2,col] and Y[2,col] are returned. If every
        // frame is absent, the result is the origin.
        for (int t = 0; t < g.T.Length; t++)
        {
            if (g.F[t, col] == Gravacao.AUSENTE) { continue; }
            return new Vector2(g.X[t, col], g.Y[t, col]);
        }
        return Vector2.zero;
    }

    // Tira os bonecos e os corpos do Freeplay; só o jogador local fica.
    private static void TirarBonecosDoFreeplay()
    {
        PlayerControl mim = PlayerControl.LocalPlayer;
        // Players are collected first and removed afterwards, so removal doesn't alter the list
        // being walked.
        var tirar = new List<PlayerControl>();
        try
        {
            Il2CppSystem.Collections.Generic.List<PlayerControl> todos = PlayerControl.AllPlayerControls;
            for (int i = 0; i < todos.Count; i++)
            {
                PlayerControl q = todos[i];
                if (q == null || q == mim) { continue; }
                tirar.Add(q);
            }
        }
        catch { }
        foreach (PlayerControl q in tirar)
        {
            // Removing from GameData and destroying the object are tried separately, so one
            // failing doesn't skip the other.
            try { GameData.Instance.RemovePlayer(q.PlayerId); }
            catch { }
            try { UnityEngine.Object.Destroy(q.gameObject); } catch { }
        }
        try
        {
            // Every DeadBody in the scene is destroyed.
            foreach (DeadBody db in UnityEngine.Object.FindObjectsOfType<DeadBody>())
            {
                if (db != null) { UnityEngine.Object.Destroy(db.gameObject); }
            }
        }
        catch { }
        if (tirar.Count > 0) { Plugin.Registro.LogInfo("[replay] tirei " + tirar.Count + " boneco(s) do Freeplay"); }
    }

    private static void PrepararEu()
    {
        PlayerControl eu = PlayerControl.LocalPlayer;
        if (eu == null) { return; }
        // Leaving any vent first means the local player isn't left inside one while frozen.
        try { if (eu.MyPhysics != null) { eu.MyPhysics.ExitAllVents(); } } catch { }
        eu.Visible = false;
        eu.moveable = false;                             // eu não ando no Freeplay; sou uma câmera parada
        // With its collider off, the hidden local player doesn't block the replay's characters.
        try { if (eu.Collider != null) { eu.Collider.enabled = false; } } catch { }
        try
        {
            if (eu.MyPhysics != null && eu.MyPhysics.body != null)
            {
                eu.MyPhysics.body.isKinematic = true;
                eu.MyPhysics.body.velocity = Vector2.zero;
                // sem interpolação da física: a posição é a que o replay escreve
                eu.MyPhysics.body.interpolation = RigidbodyInterpolation2D.None;
            }
        }
        catch { }
    }

    // Cria um boneco do jogo para a pessoa, parado e sem colisão, no ponto dado.
    private static PlayerControl Nascer(Pessoa p, Vector2 onde)
    {
        AmongUsClient client = AmongUsClient.Instance;
        GameData dados = GameData.Instance;
        PlayerControl molde = client != null ? client.PlayerPrefab : null;
        // Returns null without a prefab or GameData, and Montar then skips the person.
        if (molde == null || dados == null) { return null; }
        try
        {
            PlayerControl pc = UnityEngine.Object.Instantiate(molde);
            // A negative result means no free id. The reserve counter then supplies one: 15 for
            // the first fallback, 16 for the next.
            int id = dados.GetAvailableId();
            if (id < 0)
            {
                id = _idReserva++;
                Plugin.Registro.LogWarning("[replay] sem id livre pra " + p.Nome + ", usando " + id);
            }
            pc.PlayerId = (byte)id;
            // The character is registered in GameData before it is spawned.
            dados.AddDummy(pc);
            client.Spawn(pc, -2, InnerNet.SpawnFlags.None);
            if (pc.NetTransform != null)
            {
                try { pc.NetTransform.Halt(); } catch { }
                // With NetTransform halted and disabled, the position comes only from direct
                // transform writes like the one below.
                pc.NetTransform.enabled = false;
            }
            // z is set to y/1000. For example y = 5 gives z = 0.005, so a lower y means a smaller
            // z.
            pc.transform.position = new Vector3(onde.x, onde.y, onde.y / 1000f);
            try
            {
                if (pc.MyPhysics != null)
                {
                    pc.MyPhysics.ResetMoveState(true);
                    pc.MyPhysics.ResetAnimState();
                    if (pc.MyPhysics.body != null)
                    {
                        pc.MyPhysics.body.isKinematic = true;
                        pc.MyPhysics.body.velocity = Vector2.zero;
                        pc.MyPhysics.body.interpolation = RigidbodyInterpolation2D.None;
                    }
                }
                pc.gameObject.SetActive(true);
                if (pc.cosmetics != null) { pc.cosmetics.gameObject.SetActive(true); }
                pc.Visible = true;
                // Collision is turned off on replay characters.
                if (pc.Collider != null) { pc.Collider.enabled = false; }
            }
            catch (Exception e) { Plugin.Registro.LogWarning("[replay] nascer/pose: " + e.Message); }
            return pc;
        }
        catch (Exception e)
        {
            Plugin.Registro.LogWarning("[replay] nascer " + p.Nome + ": " + e.Message);
            return null;
        }
    }

    // Nome, cor e roupa da pessoa no boneco (na ficha do jogo e no desenho).
    private static void Vestir(Ator a)
    {
        PlayerControl pc = a.Pc;
        Pessoa p = a.P;
        // This applies only to a legacy recording, only to the recorder's own actor (G.Eu), and
        // only when all four cosmetic ids are empty. It copies the local player's current outfit
        // into the Pessoa, so later calls see it filled.
        if (G != null && G.Legado && a.Id == G.Eu && string.IsNullOrEmpty(p.Chapeu + p.Pele + p.Visor + p.Pet))
        {
            // partida antiga sem roupa gravada de quem gravou: usa a roupa atual
            try
            {
                NetworkedPlayerInfo.PlayerOutfit atual = PlayerControl.LocalPlayer != null && PlayerControl.LocalPlayer.Data != null ? PlayerControl.LocalPlayer.Data.DefaultOutfit : null;
                if ((object)atual != null)
                {
                    p.Chapeu = atual.HatId ?? "";
                    p.Pele = atual.SkinId ?? "";
                    p.Visor = atual.VisorId ?? "";
                    p.Pet = atual.PetId ?? "";
                    Plugin.Registro.LogInfo("[replay] partida antiga: BelreRen vestido com a roupa atual");
                }
            }
            catch { }
        }
        // Empty or null ids fall back to CosmeticsLayer's empty ids. A negative colour becomes 0.
        string chapeu = Vazio(p.Chapeu, CosmeticsLayer.EMPTY_HAT_ID);
        string pele = Vazio(p.Pele, CosmeticsLayer.EMPTY_SKIN_ID);
        string visor = Vazio(p.Visor, CosmeticsLayer.EMPTY_VISOR_ID);
        string pet = Vazio(p.Pet, CosmeticsLayer.EMPTY_PET_ID);
        int cor = p.Cor >= 0 ? p.Cor : 0;
        string nome = Textos.Limpo(p.Nome, 20);
        try
        {
            NetworkedPlayerInfo.PlayerOutfit roupa = pc.Data != null ? pc.Data.DefaultOutfit : null;
            if ((object)roupa != null)
            {
                roupa.PlayerName = nome;
                roupa.ColorId = cor;
                roupa.HatId = chapeu;
                roupa.SkinId = pele;
                roupa.VisorId = visor;
                roupa.PetId = pet;
                // The nameplate and level are written only when the recording has them.
                if (!string.IsNullOrEmpty(p.Placa)) { roupa.NamePlateId = p.Placa; }
            }
            if (p.Nivel > 0 && pc.Data != null)
            {
                try { pc.Data.PlayerLevel = (uint)p.Nivel; }
                catch (Exception e) { Plugin.Avisar("[replay] nível de " + p.Nome + ": " + e.Message); }
            }
            try
            {
                NetworkedPlayerInfo.PlayerOutfit vestida = pc.Data != null ? pc.Data.DefaultOutfit : null;
                CosmeticsCache cache = ShipStatus.Instance != null ? ShipStatus.Instance.CosmeticsCache : null;
                // The outfit's cosmetics are loaded into ShipStatus's cache through a coroutine
                // running on the character.
                if ((object)vestida != null && (object)cache != null) { pc.StartCoroutine(cache.CoPopulateFromOutfit(vestida)); }
            }
            catch (Exception e) { Plugin.Avisar("[replay] roupa no cache de " + p.Nome + ": " + e.Message); }
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] ficha de " + p.Nome + ": " + e.Message); }
        // The Raw setters are tried first. For name and colour, a failure falls back to the
        // regular setter.
        try { pc.RawSetName(nome); }
        catch { try { pc.SetName(nome); } catch { } }
        try { pc.RawSetColor(cor); }
        catch { try { pc.SetColor(cor); } catch { } }
        try { pc.RawSetHat(chapeu, cor); } catch (Exception e) { Plugin.Avisar("[replay] chapéu: " + e.Message); }
        try { pc.RawSetSkin(pele, cor); } catch (Exception e) { Plugin.Avisar("[replay] pele: " + e.Message); }
        try { pc.RawSetVisor(visor, cor); } catch (Exception e) { Plugin.Avisar("[replay] visor: " + e.Message); }
        try { pc.RawSetPet(pet, cor); } catch (Exception e) { Plugin.Avisar("[replay] pet: " + e.Message); }
        // Pe is the offset from the transform to the character's true position, with a fixed
        // fallback when that can't be read.
        try { a.Pe = pc.GetTruePosition() - (Vector2)pc.transform.position; }
        catch { a.Pe = new Vector2(0f, -0.36f); }
    }

    private static string Vazio(string id, string padrao)
    {
        // Returns `padrao` for both null and "".
        return !string.IsNullOrEmpty(id) ? id : padrao;
    }

    // O papel gravado (ou impostor/tripulante, se o nome não for conhecido) no boneco; tripulante só com `forcar`.
    public static void PorPapel(Ator a, bool forcar = false)
    {
        RoleTypes papel;
        // The recorded role name is parsed as a RoleTypes, and Enum.TryParse also accepts numeric
        // strings. An unparsable name falls back to the Imp flag.
        if (!Enum.TryParse(a.P.Papel, out papel))
        {
            papel = a.P.Imp ? RoleTypes.Impostor : RoleTypes.Crewmate;
        }
        a.Papel = papel;
        // A crewmate without `forcar` only gets a.Papel set. SetRole, CalarPapel and VigiarJa are
        // all skipped.
        if (papel == RoleTypes.Crewmate && !forcar) { return; }
        try
        {
            DestroyableSingleton<RoleManager>.Instance.SetRole(a.Pc, papel);
            if (a.Pc.Data != null)
            {
                a.Pc.Data.RoleType = papel;
                // The role is also written into the player data, which is then marked dirty.
                a.Pc.Data.MarkDirty();
            }
        }
        catch (Exception e) { Plugin.Registro.LogWarning("[replay] papel " + a.P.Nome + " = " + papel + ": " + e.Message); }
        PecasDePapel.CalarPapel(a.Pc, a.P.Nome);
        PecasDePapel.VigiarJa();
    }
}
