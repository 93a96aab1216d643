using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Process-wide keyboard state. Foco is the one focused CampoTexto, or null.
/// </summary>
public static class Teclado
{
    public static CampoTexto Foco;

    /// <summary>Verdadeiro quando qualquer coisa está engolindo as teclas (campo de texto
    /// nosso, ou o chat do jogo aberto). Aí atalho de tela nenhuma pode disparar.</summary>
    public static bool Digitando => Foco != null || ChatDoJogoDigitando;

    private static int _quadroChat = -1;
    private static bool _chatDigitando;
    private static bool _avisouSemCampo;

    /// <summary>Se o chat do jogo está aberto com o foco no campo de texto dele;
    /// lido uma vez por quadro. Sem campo de texto, o chat não entra na conta,
    /// para que o replay não fique mudo.</summary>
    public static bool ChatDoJogoDigitando
    {
        get
        {
            // Cached per frame, so any number of reads in one frame cost a single HUD lookup.
            if (_quadroChat == Time.frameCount)
                return _chatDigitando;
            _quadroChat = Time.frameCount;
            // The cache is set to false before the lookups, so every early return leaves false
            // cached for this frame.
            _chatDigitando = false;
            try
            {
                if (!DestroyableSingleton<HudManager>.InstanceExists) return false;
                var chat = DestroyableSingleton<HudManager>.Instance.Chat;
                if (chat == null || !chat.IsOpenOrOpening) return false;
                var campoLivre = chat.freeChatField;
                TextBoxTMP caixa = campoLivre != null ? campoLivre.textArea : null;
                if (caixa == null)
                {
                    // Logged once per session, not on every frame the chat stays open.
                    if (!_avisouSemCampo)
                    {
                        _avisouSemCampo = true;
                        Plugin.Registro.LogInfo("[replay] chat do jogo aberto SEM campo de texto (" +
                            (campoLivre == null ? "freeChatField" : "textArea") +
                            " nulo): não conta como digitando — as teclas do replay continuam valendo");
                    }
                    return false;
                }
                _chatDigitando = caixa.hasFocus;
            }
            catch { _chatDigitando = false; }
            return _chatDigitando;
        }
    }
}
