using System;
using System.Collections.Generic;

namespace PribeTia
{
    /// <summary>Uma leitura da câmera. T é o relógio da gravação; X e Y, o centro da caixa que ela mostra;
    /// MeiaAltura, metade da altura dessa caixa; Aspecto, largura sobre altura. Seguido é o jogador que ela segue, ou −1.</summary>
    public struct AmostraCamera
    {
        public float T, X, Y, MeiaAltura, Aspecto;
        public int Seguido;

        public bool Valida
        {
            get { return MeiaAltura > 0f && Aspecto > 0f && float.IsFinite(T) && float.IsFinite(X) && float.IsFinite(Y); }
        }

        /// <summary>A caixa que a câmera mostra chega até (x, y).</summary>
        public bool Cobre(float x, float y)
        {
            return Valida && Math.Abs(y - Y) <= MeiaAltura + 0.001f && Math.Abs(x - X) <= MeiaAltura * Aspecto + 0.001f;
        }
    }

    /// <summary>Os últimos ~90 s do que a câmera fez, sem quadro: uma caixa em volta de onde ela olhou.</summary>
    public sealed class AnelDaCamera
    {
        public const float SEGUNDOS = 90f, PASSO = 0.1f, PULO = 2f;
        private const int CAPACIDADE = 900;

        private readonly AmostraCamera[] _a = new AmostraCamera[CAPACIDADE];
        private int _ini, _n;
        private float _prox = float.NegativeInfinity;

        public int Contagem { get { return _n; } }
        public void Limpar() { _ini = 0; _n = 0; _prox = float.NegativeInfinity; }

        private AmostraCamera Em(int i) { return _a[(_ini + i) % CAPACIDADE]; }
        public bool Ultima(out AmostraCamera s) { s = default(AmostraCamera); if (_n == 0) return false; s = Em(_n - 1); return true; }

        /// <summary>Anota; se o relógio recuou ou deu um pulo, esvazia antes. Devolve se anotou.</summary>
        public bool Anotar(AmostraCamera s)
        {
            if (!s.Valida) return false;
            if (_n > 0)
            {
                float ultimo = Em(_n - 1).T;
                // If the clock went back by more than 0.05 s or jumped ahead by more than PULO (2
                // s), all samples are dropped first. This keeps samples from before a seek out of
                // the history. Limpar also resets _prox, so this sample is always taken.
                if (s.T < ultimo - 0.05f || s.T > ultimo + PULO) Limpar();
            }
            if (float.IsFinite(_prox) && s.T < _prox) return false;
            // The next slot is moved forward by exactly PASSO while samples arrive within a step
            // of it, which holds the rate at 10 per second. For example, with _prox at 5.0 and T
            // at 5.03, the next slot is 5.1. A late sample restarts the slots from its own T.
            _prox = float.IsFinite(_prox) && s.T - _prox < PASSO ? _prox + PASSO : s.T + PASSO;
            // 900 slots hold 90 s at 10 per second. When all are full, the oldest sample is
            // overwritten.
            if (_n == CAPACIDADE) { _ini = (_ini + 1) % CAPACIDADE; _n--; }
            _a[(_ini + _n) % CAPACIDADE] = s;
            _n++;
            // Only samples from the last SEGUNDOS before the newest one are kept.
            while (_n > 0 && Em(0).T < s.T - SEGUNDOS) { _ini = (_ini + 1) % CAPACIDADE; _n--; }
            return true;
        }

        public List<AmostraCamera> Copia()
        {
            var l = new List<AmostraCamera>(_n);
            for (int i = 0; i < _n; i++) l.Add(Em(i));
            return l;
        }
    }
}
