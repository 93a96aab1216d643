using System;
using System.Collections.Generic;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O HUD do jogo como a pessoa que está sendo vista o tinha: os botões do papel dela (usar,
/// denunciar, matar, sabotar, duto, habilidade), o alvo da faca, as setas do duto, e a tela e as
/// tarefas dela (TelaDaPessoa). Só na visão de alguém e com a opção HUD DA PESSOA ligada.
/// </summary>
public static class HudPessoa
{
    public static bool Ligado { get; set; }
    /// <summary>O HUD da pessoa está no comando agora.</summary>
    public static bool AtivoAgora
    {
        get { try { return Ligado && Palco.Montado && !Olhos.Livre && Palco.Achar(Olhos.Pov)?.Pc != null; } catch { return false; } }
    }
    /// <summary>Quem a faca da pessoa pegaria agora; -1 sem ninguém.</summary>
    public static int AlvoDaFaca { get; private set; } = -1;
    /// <summary>A distância da faca.</summary>
    public const float ALCANCE_DA_FACA = 1.8f;

    static bool _montado;
    static readonly List<GameObject> _setas = new List<GameObject>();

    public static void Invalidar() { _montado = false; AlvoDaFaca = -1; }

    static IEnumerable<ActionButton> Botoes(HudManager hud)
    {
        yield return hud.UseButton; yield return hud.ReportButton; yield return hud.KillButton; yield return hud.SabotageButton;
        yield return hud.ImpostorVentButton; yield return hud.AbilityButton; yield return hud.SecondaryAbilityButton; yield return hud.PetButton;
    }

    /// <summary>Os botões de ação do jogo somem (o HUD da pessoa não está no comando).</summary>
    public static void EsconderPecas(HudManager hud)
    {
        if (hud == null) return;
        foreach (var b in Botoes(hud)) try { if (b != null && b.gameObject.activeSelf) b.gameObject.SetActive(false); } catch { }
    }

    /// <summary>A cada quadro, depois da câmera: os botões, a faca, as setas, a tela e as tarefas da pessoa.</summary>
    internal static void Atualizar()
    {
        if (!DestroyableSingleton<HudManager>.InstanceExists) return;
        var hud = DestroyableSingleton<HudManager>.Instance;
        if (!AtivoAgora)
        {
            if (_montado)
            {
                EsconderPecas(hud);
                hud.SetHudActive(false);
                DesligarSetas("HUD da pessoa desligado");
                _montado = false;
            }
            AlvoDaFaca = -1;
            TelaDaPessoa.Atualizar(false);
            return;
        }
        var a = Palco.Achar(Olhos.Pov);
        bool imp = a.P.Imp, vivo = !a.Morto;
        string papel = a.P.Papel ?? "";
        if (!_montado) { hud.SetHudActive(true); _montado = true; Plugin.Registro.LogInfo("[replay] HUD da pessoa: " + a.P.Nome + " (" + papel + ")"); }
        Mostrar(hud.UseButton, true);
        Mostrar(hud.ReportButton, vivo);
        Mostrar(hud.KillButton, imp && vivo);
        Mostrar(hud.SabotageButton, imp);
        Mostrar(hud.ImpostorVentButton, vivo && (imp || papel == "Engineer"));
        Mostrar(hud.AbilityButton, papel == "Shapeshifter" || papel == "Phantom" || papel == "Scientist" || papel == "Engineer" || papel == "Tracker");
        Mostrar(hud.PetButton, !FotoDeBoneco.SemPetId(a.P.Pet));
        AlvoDaFaca = imp && vivo ? Faca(a) : -1;
        if (a.NoDuto) Setas(a); else if (_setas.Count > 0) DesligarSetas("saiu do duto");
        TelaDaPessoa.Atualizar(true);
    }

    static void Mostrar(ActionButton b, bool sim)
    {
        try { if (b != null && b.gameObject.activeSelf != sim) b.gameObject.SetActive(sim); } catch { }
    }

    static int Faca(Palco.Ator matador)
    {
        int alvo = -1;
        float melhor = ALCANCE_DA_FACA;
        Vector2 p = matador.Pc.transform.position;
        foreach (var a in Palco.Lista)
        {
            if (a == matador || a.Pc == null || a.Morto || !a.Presente || a.NoDuto || a.P.Imp) continue;
            float d = Vector2.Distance(p, a.Pc.transform.position);
            if (d < melhor) { melhor = d; alvo = a.Id; }
        }
        return alvo;
    }

    // Dentro do duto: uma seta pra cada outro duto da nave, em volta da pessoa.
    static void Setas(Palco.Ator a)
    {
        var nave = ShipStatus.Instance;
        if (nave == null) return;
        var dutos = new List<Vent>();
        foreach (var v in nave.AllVents) if (v != null && v.Id != a.DutoId) dutos.Add(v);
        while (_setas.Count > dutos.Count) { UnityEngine.Object.Destroy(_setas[_setas.Count - 1]); _setas.RemoveAt(_setas.Count - 1); }
        while (_setas.Count < dutos.Count)
        {
            var go = new GameObject("PribeTia_setaDoDuto");
            go.AddComponent<SpriteRenderer>().sprite = Ui.SpriteQuadrado();
            _setas.Add(go);
        }
        Vector2 c = a.Pc.transform.position;
        for (int i = 0; i < dutos.Count; i++)
        {
            Vector2 dir = ((Vector2)dutos[i].transform.position - c).normalized;
            _setas[i].transform.position = new Vector3(c.x + dir.x * 0.8f, c.y + dir.y * 0.8f, -1f);
            _setas[i].transform.localScale = new Vector3(0.2f, 0.2f, 1f);
        }
    }

    public static void DesligarSetas(string porque)
    {
        if (_setas.Count == 0) return;
        foreach (var s in _setas) try { if (s != null) UnityEngine.Object.Destroy(s); } catch { }
        _setas.Clear();
        Plugin.Registro.LogInfo("[replay] setas do duto apagadas (" + porque + ")");
    }
}
