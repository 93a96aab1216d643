/*
 * Wraps a ProjetoEd with editing operations that check their arguments and return false, leaving
 * everything untouched, when the request is invalid or changes nothing. Otherwise they call
 * Guardar before changing P, so every accepted edit becomes one undo step. Guardar pushes a deep
 * copy of the current project onto the undo list and empties the redo list, and Desfazer and
 * Refazer move P between the two lists. Because undo and redo replace P with another object,
 * callers must read P again after them rather than keep an older reference.
 */
using System;
using System.Collections.Generic;

namespace PribeTia
{
    /// <summary>
    /// O que dá para fazer com o vídeo montado. Cada coisa que o jogador mexe guarda como estava antes,
    /// para dar para voltar. Quem chama não precisa saber disso.
    /// </summary>
    public sealed class EdicaoEd
    {
        /// <summary>
        /// Serves as both the undo depth and, in Renomear, the maximum name length.
        /// </summary>
        const int PILHA = 60;

        /// <summary>O vídeo como está agora. Quem desenha e quem exporta olham aqui.</summary>
        public ProjetoEd P { get; private set; }

        readonly List<ProjetoEd> _desfazer = new List<ProjetoEd>();
        readonly List<ProjetoEd> _refazer  = new List<ProjetoEd>();

        public EdicaoEd(ProjetoEd projeto) { P = projeto; }

        public bool PodeDesfazer { get { return _desfazer.Count > 0; } }
        public bool PodeRefazer  { get { return _refazer.Count > 0; } }

        void Guardar()
        {
            // The snapshot is a deep copy through ProjetoEd.Copia, so later edits to P's clips and
            // keys do not alter the saved state.
            _desfazer.Add(P.Copia());
            // When a 61st snapshot arrives, the oldest is dropped, so only the last 60 edits can
            // be undone.
            if (_desfazer.Count > PILHA) _desfazer.RemoveAt(0);
            // A new edit discards the redo branch, as in most editors.
            _refazer.Clear();
        }

        public bool Desfazer()
        {
            if (_desfazer.Count == 0) return false;
            // The current state goes to redo as a copy, while the popped snapshot becomes P
            // itself, since no other list holds it any more.
            _refazer.Add(P.Copia());
            P = _desfazer[_desfazer.Count - 1];
            _desfazer.RemoveAt(_desfazer.Count - 1);
            return true;
        }

        public bool Refazer()
        {
            if (_refazer.Count == 0) return false;
            _desfazer.Add(P.Copia());
            P = _refazer[_refazer.Count - 1];
            _refazer.RemoveAt(_refazer.Count - 1);
            return true;
        }

        /// <summary>Corta o clipe em dois no instante da linha. As chaves ficam cada uma na sua parte.</summary>
        public bool Dividir(float tLinha)
        {
            // A time past the end of the timeline falls to the last clip; -1 only happens with no
            // clips.
            int i = P.ClipeEm(tLinha);
            if (i < 0) return false;
            ClipeEd c = P.Clipes[i];
            // Converts timeline seconds to match seconds: for a clip with Ini 10 and Vel 2 that
            // starts at 5 on the timeline, tLinha 8 gives corte 10 + 3 × 2 = 16.
            float corte = c.Ini + (tLinha - P.InicioNaLinha(i)) * c.Vel;
            // Both halves must last at least DURACAO_MINIMA (0.2 s) of match time.
            if (corte - c.Ini < ProjetoEd.DURACAO_MINIMA || c.Fim - corte < ProjetoEd.DURACAO_MINIMA) return false;
            Guardar();
            c = P.Clipes[i];
            ClipeEd d = c.Copia();
            d.Ini = corte; c.Fim = corte;
            // A key exactly at the cut stays with the first half, so neither half loses or
            // duplicates it.
            c.Chaves.RemoveAll(k => k.T > corte);
            d.Chaves.RemoveAll(k => k.T <= corte);
            P.Clipes.Insert(i + 1, d);
            return true;
        }

        public bool Apagar(int i)
        {
            // The only remaining clip cannot be deleted, because DeJson rejects a project with no
            // clips.
            if (i < 0 || i >= P.Clipes.Count || P.Clipes.Count == 1) return false;
            Guardar();
            P.Clipes.RemoveAt(i);
            return true;
        }

        /// <summary>Recorta o começo ou o fim, em segundos da partida. O vídeo fica mais curto.</summary>
        public bool Aparar(int i, bool inicio, float tPartida)
        {
            if (i < 0 || i >= P.Clipes.Count) return false;
            ClipeEd c = P.Clipes[i];
            // The start is kept within 0 and Fim − 0.2, and the end within Ini + 0.2 and the match
            // length. For example, with Fim 12, asking for a start at 11.9 gives 11.8.
            float v = inicio ? Math.Min(Math.Max(tPartida, 0), c.Fim - ProjetoEd.DURACAO_MINIMA)
                             : Math.Max(Math.Min(tPartida, P.DuracaoDaPartida), c.Ini + ProjetoEd.DURACAO_MINIMA);
            // If clamping leaves the edge where it was, nothing is recorded.
            if (Math.Abs(v - (inicio ? c.Ini : c.Fim)) < 0.0001f) return false;
            Guardar();
            c = P.Clipes[i];
            if (inicio) c.Ini = v; else c.Fim = v;
            // Keys that now fall outside the trimmed clip are dropped.
            c.Chaves.RemoveAll(k => k.T < c.Ini || k.T > c.Fim);
            return true;
        }

        public bool Mover(int de, int para)
        {
            if (de < 0 || de >= P.Clipes.Count || para < 0 || para >= P.Clipes.Count || de == para) return false;
            Guardar();
            ClipeEd c = P.Clipes[de];
            P.Clipes.RemoveAt(de);
            // para is applied after removal, so moving 0 to 2 in [A, B, C] gives [B, C, A].
            P.Clipes.Insert(para, c);
            return true;
        }

        /// <summary>
        /// Changing only the view also resets the follow target to the player's own character.
        /// </summary>
        public bool TrocarVisao(int i, int visao) { return TrocarCamera(i, visao, -1); }

        /// <summary>Que cena esse clipe mostra no vídeo (mapa ou volta) e de quem a câmera segue.</summary>
        public bool TrocarCamera(int i, int visao, int seguir)
        {
            if (i < 0 || i >= P.Clipes.Count) return false;
            if (visao >= 0) seguir = -1;   // seguir só vale na visão do jogador
            if (P.Clipes[i].Visao == visao && P.Clipes[i].Seguir == seguir) return false;
            Guardar();
            P.Clipes[i].Visao = visao;
            P.Clipes[i].Seguir = seguir;
            return true;
        }

        /// <summary>Marca o zoom e o enquadramento no instante em que está o instante da partida. Se já tem uma marcação nesse ponto, atualiza.</summary>
        public bool PorChave(int i, float tPartida, float zoom, float x, float y)
        {
            if (i < 0 || i >= P.Clipes.Count || zoom <= 0) return false;
            ClipeEd c = P.Clipes[i];
            if (tPartida < c.Ini || tPartida > c.Fim) return false;
            Guardar();
            c = P.Clipes[i];
            // Keys within 0.05 s count as the same point, so an existing key is updated instead of
            // duplicated. Sorting by T keeps the order that CameraEm needs to walk the key
            // segments.
            ChaveEd k = c.Chaves.Find(a => Math.Abs(a.T - tPartida) < 0.05f);
            if (k == null) { k = new ChaveEd { T = tPartida }; c.Chaves.Add(k); c.Chaves.Sort((a, b) => a.T.CompareTo(b.T)); }
            k.Zoom = zoom; k.X = x; k.Y = y;
            return true;
        }

        public bool TirarChave(int i, float tPartida)
        {
            if (i < 0 || i >= P.Clipes.Count) return false;
            int k = P.Clipes[i].Chaves.FindIndex(a => Math.Abs(a.T - tPartida) < 0.05f);
            if (k < 0) return false;
            Guardar();
            P.Clipes[i].Chaves.RemoveAt(k);
            return true;
        }

        public bool MoverChave(int i, float tVelho, float tNovo, float zoom = -1)
        {
            if (i < 0 || i >= P.Clipes.Count) return false;
            ClipeEd c = P.Clipes[i];
            int k0 = c.Chaves.FindIndex(a => Math.Abs(a.T - tVelho) < 0.05f);
            if (k0 < 0) return false;
            // The new time is clamped into the clip, and the key is found by index before the list
            // is sorted again.
            float tn = Math.Min(Math.Max(tNovo, c.Ini), c.Fim);
            Guardar();
            c = P.Clipes[i];
            ChaveEd k = c.Chaves[k0];
            k.T = tn;
            // With the default zoom of -1, the key keeps its old zoom.
            if (zoom > 0) k.Zoom = zoom;
            c.Chaves.Sort((a, b) => a.T.CompareTo(b.T));
            return true;
        }

        /// <summary>Curva de interpolação da chave nesse momento.</summary>
        public bool CurvaDaChave(int i, float t, int curva)
        {
            // curva must be one of the Curvas constants, from 0 to QUANTAS − 1.
            if (i < 0 || i >= P.Clipes.Count || curva < 0 || curva >= Curvas.QUANTAS) return false;
            int k = P.Clipes[i].Chaves.FindIndex(a => Math.Abs(a.T - t) < 0.05f);
            if (k < 0 || P.Clipes[i].Chaves[k].Curva == curva) return false;
            Guardar();
            P.Clipes[i].Chaves[k].Curva = curva;
            return true;
        }

        public bool Velocidade(int i, float vel)
        {
            // The negated comparisons also reject NaN. The accepted range of 0.1 to 16 matches
            // DeJson, and changes smaller than 0.001 are ignored.
            if (i < 0 || i >= P.Clipes.Count || !(vel >= 0.1f) || !(vel <= 16) || Math.Abs(P.Clipes[i].Vel - vel) < 0.001f) return false;
            Guardar();
            P.Clipes[i].Vel = vel;
            return true;
        }

        public bool AlternarVelSuave(int i)
        {
            if (i < 0 || i >= P.Clipes.Count) return false;
            Guardar();
            P.Clipes[i].VelSuave = !P.Clipes[i].VelSuave;
            return true;
        }

        /// <summary>A forma de tela do vídeo. 0 16:9, 1 4:3, 2 9:16.</summary>
        public bool TrocarProporcao(int p)
        {
            if (p < 0 || p > 2 || P.Proporcao == p) return false;
            Guardar();
            P.Proporcao = p;
            return true;
        }

        public bool Renomear(string nome)
        {
            // Null becomes empty. Blank names and unchanged names are rejected, and the stored
            // name is cut to PILHA (60) characters.
            nome = (nome ?? "").Trim();
            if (nome.Length == 0 || nome == P.Nome) return false;
            Guardar();
            P.Nome = nome.Length > PILHA ? nome.Substring(0, PILHA) : nome;
            return true;
        }

        public bool EscolherCapa(float tPartida)
        {
            // The cover time must lie within the match, from 0 to DuracaoDaPartida.
            if (tPartida < 0 || tPartida > P.DuracaoDaPartida) return false;
            Guardar();
            P.CapaT = tPartida;
            return true;
        }
    }
}
