using Touch = UnityEngine.Touch;
using TouchPhase = UnityEngine.TouchPhase;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Rect = UnityEngine.Rect;

namespace PribeTia;

/// Onde os leitores de entrada do jogo passam a olhar.
///
/// O jogo chama `Input.GetMouseButton` e `Input.mousePosition` em muitos lugares. Um celular não tem mouse,
/// e trocar só o que lê `Input` deixa o resto intacto.
public static class Entrada
{
    /// <summary>
    /// On PC a Consumir call does not hide the click.
    /// </summary>
    public static bool Clique   => Toque.Celular ? Toque.Tocou && !Toque.Consumido : UnityEngine.Input.GetMouseButtonDown(0);
    public static bool Segurando => Toque.Celular ? Toque.Segurando : UnityEngine.Input.GetMouseButton(0);
    public static Vector3 Tela  => Toque.Celular ? (Vector3)Toque.PontoNaTela : UnityEngine.Input.mousePosition;

    // No celular não há rodinha: o zoom vem da pinça (Toque.Pinca).
    public static float Roda    => Toque.Celular ? 0f : UnityEngine.Input.mouseScrollDelta.y;

    public static bool Tecla(UnityEngine.KeyCode k)   => !Toque.Celular && UnityEngine.Input.GetKeyDown(k);
    public static bool Segura(UnityEngine.KeyCode k)  => !Toque.Celular && UnityEngine.Input.GetKey(k);
    public static bool MeioDesceu => !Toque.Celular && UnityEngine.Input.GetMouseButtonDown(2);
    public static bool SegurandoMeio => !Toque.Celular && UnityEngine.Input.GetMouseButton(2);

    public static bool Voltar => UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Escape);
}

/// Rolagem de lista no jeito do celular: segura e empurra, e depois da um impulso.
///
/// O Unity dá o `delta` por quadro, que é deslocamento. Então a velocidade sai da última leitura do dedo:
/// ```
/// velocidade ← quanto andou no último quadro ÷ quanto tempo passou
/// ```
/// depois de solta, a posição anda `velocidade` por segundo e essa velocidade decai como `e^(-t/τ)`.
///
/// Só é rolagem o arrasto que começou dentro da área.
public sealed class Rolagem
{
    public float Valor;

    private const float VEL_DE_FREIO = 60f;
    private float _vel;
    private bool _minha;

    /// `true` enquanto é rolagem. É o que diz pro chamador não tratar o arrasto como um clique em um botão.
    public bool Atualizar(Rect area, float max)
    {
        var dt = UnityEngine.Mathf.Min(UnityEngine.Time.unscaledDeltaTime, 0.1f);

        if (Toque.Desceu)
        {
            _minha = area.Contains(Toque.Inicio);
            // Touching a list that is still moving faster than 60 per second stops it and marks
            // the gesture as not a tap, so catching a fling does not click a button.
            if (_minha && UnityEngine.Mathf.Abs(_vel) > VEL_DE_FREIO) Toque.Frear();
            if (_minha) _vel = 0f;
        }

        if (_minha && Toque.Segurando && Toque.Arrastando)
        {
            Valor -= Toque.Delta.y;
            // Blends in 35% of the new speed each frame, so one jittery reading does not dominate
            // the fling.
            if (dt > 0f) _vel = UnityEngine.Mathf.Lerp(_vel, -Toque.Delta.y / dt, 0.35f);
        }
        else if (!Toque.Segurando)
        {
            _minha = false;
            if (UnityEngine.Mathf.Abs(_vel) > 1f)
            {
                Valor += _vel * dt;
                // e^(-4·dt) is a τ of 0.25 s: after a quarter second about 37% of the speed is
                // left.
                _vel *= UnityEngine.Mathf.Exp(-4f * dt);
            }
            else _vel = 0f;
        }

        if (Valor < 0f) { Valor = 0f; _vel = 0f; }
        // A negative max clamps to 0. Hitting either end kills the fling.
        if (Valor > max) { Valor = UnityEngine.Mathf.Max(0f, max); _vel = 0f; }
        return _minha && Toque.Arrastando;
    }

    public void Parar() { _vel = 0f; _minha = false; }
}
