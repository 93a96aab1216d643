using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// O ícone pintado de cada função do jogo, pro botão usar no lugar da bolinha na cor do papel.
///
/// <para>Os ícones vêm do <c>RoleManager</c>: cada <c>RoleBehaviour</c> guarda o sprite da função.
/// A lista é juntada uma vez e mora numa chave pelo nome do <c>RoleTypes</c>. Enquanto o
/// <c>RoleManager</c> não existe, os prefabs carregados servem de reserva.</para>
/// </summary>
public static class IconesDePapel
{
    private static readonly Dictionary<string, Sprite> _sprites =
        new Dictionary<string, Sprite>(StringComparer.Ordinal);
    private static bool _prontos;
    private static float _proxima;
    private static int _varreduras;

    // Quantos ícones já foram logados, e se o aviso de nenhum ícone já saiu.
    private static int _logados;
    private static bool _avisouSem;

    /// <summary>O sprite do papel — <c>null</c> faz o botão cair na bolinha.</summary>
    public static Sprite De(string papel)
    {
        if (string.IsNullOrEmpty(papel)) return null;
        Procurar();
        if (!_sprites.TryGetValue(papel, out Sprite s)) return null;
        bool vivo;
        // The null test uses Unity's destroyed-object check; the Il2Cpp wrapper can throw when the
        // native object is gone.
        try { vivo = s != null; } catch { vivo = false; }
        if (vivo) return s;
        // O sprite foi descarregado: a lista é juntada de novo na próxima procura.
        _sprites.Clear();
        _prontos = false;
        _varreduras = 0;
        _logados = 0;
        _proxima = 0f;
        return null;
    }

    private static void Procurar()
    {
        // Searches run at most every 5 s of unscaled time, so they continue while the game is
        // paused.
        if (_prontos || Time.unscaledTime < _proxima) return;
        _proxima = Time.unscaledTime + 5f;

        // O RoleManager manda quando já existe; as varreduras de prefab (no máximo duas) são a reserva
        // pra quando ele ainda não nasceu.
        string origem = null;
        try
        {
            if (DestroyableSingleton<RoleManager>.InstanceExists)
            {
                var todos = DestroyableSingleton<RoleManager>.Instance.AllRoles;
                if (todos != null)
                    foreach (RoleBehaviour r in todos) Guardar(r);
                origem = "RoleManager";
                // The list is only marked ready if it has at least one sprite; otherwise the
                // search repeats every 5 s.
                if (_sprites.Count > 0) _prontos = true;
            }
            else if (_varreduras < 2)
            {
                // Prefab scans never set _prontos, so a RoleManager found later still completes
                // the list.
                _varreduras++;
                foreach (UnityEngine.Object prefab in Resources.FindObjectsOfTypeAll(Il2CppType.Of<RoleBehaviour>()))
                    Guardar(prefab != null ? prefab.TryCast<RoleBehaviour>() : null);
                origem = "prefabs carregados";
            }
        }
        catch (Exception ex) { Plugin.Avisar("[replay] lista: ícones de função: " + ex.Message); }
        // Loga a cada ícone novo; o aviso de "sem ícone nenhum" sai uma vez só.
        if (_sprites.Count > _logados)
        {
            _logados = _sprites.Count;
            Plugin.Registro.LogInfo($"[replay] lista: {_sprites.Count} ícones de função do jogo ({origem}{(_prontos ? ")" : ", parcial — esperando o RoleManager pra completar)")}");
        }
        else if (_sprites.Count == 0 && origem != null && !_avisouSem)
        {
            // The warning waits until no other source will be tried.
            if (origem == "RoleManager" || _varreduras >= 2)
            {
                _avisouSem = true;
                Plugin.Registro.LogInfo($"[replay] lista: sem ícones de função no menu ({(origem == "RoleManager" ? "RoleManager sem ícone" : "RoleManager ainda não existe")}) — bolinha colorida no lugar");
            }
        }
    }

    /// <summary>Guarda o ícone da função — o branco, senão o sólido, senão o colorido; o primeiro
    /// achado por função fica.</summary>
    private static void Guardar(RoleBehaviour r)
    {
        if (r == null) return;
        Sprite s = null;
        try { s = r.RoleIconWhite; } catch { }
        try { if (s == null) s = r.RoleIconSolid; } catch { }
        try { if (s == null) s = r.RoleIconColor; } catch { }
        if (s == null) return;
        string nome = r.Role.ToString();
        // The first sprite found for a role stays, so later sources don't overwrite it.
        if (!_sprites.ContainsKey(nome)) _sprites[nome] = s;
    }
}
