using System;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace PribeTia
{
    /// <summary>As etapas do exportar; Nada é o zero. Os números do lado Java são outros: Atualizar os traduz.</summary>
    public enum EtapaDaSaida { Nada, Esperando, Pronta, Gravando, Fechando, Salvo, Falhou }

    /// <summary>
    /// A ponta do exportar, só. Não sabe da edição nem do jogo.
    /// No computador, a janela que já desenhava o projeto grava direto no arquivo.
    /// No celular, o próprio Android grava a câmera, que é o que sai melhor e não some em segundo plano.
    /// </summary>
    internal static partial class SaidaDeVideo
    {
        /// <summary>
        /// There is one export at a time; Pedir resets all of this state.
        /// </summary>
        static string _arquivo;
        static float _segundos;
        static bool _comecou;
        static bool _cancelando;

        /// <summary>O que está acontecendo agora.</summary>
        public static EtapaDaSaida Etapa { get; private set; }

        /// <summary>Por que parou. Vazio enquanto não parar.</summary>
        public static string Recado { get; private set; } = "";

        /// <summary>O texto do botão de mandar o vídeo pronto.</summary>
        public static string TextoDeMandar
        {
            get { return Plataforma.Android ? "COMPARTILHAR" : "ABRIR PASTA"; }
        }

        /// <summary>O que o jogador precisa saber depois que o vídeo fica pronto.</summary>
        public static string OndeFicou
        {
            // o jogador nunca tinha achado o vídeo pronto no celular; dizer onde mora resolve isso de vez
            get { return Plataforma.Android ? "Está em Filmes / BelreRen Replay." : "Está em BelreRen Replay\\videos."; }
        }

        public static void Pedir(float segundos, string titulo)
        {
            Etapa = EtapaDaSaida.Esperando;
            Recado = "";
            _segundos = segundos;
            _comecou = false;
            _cancelando = false;
            _arquivo = GravadorDeVideo.ArquivoPara(titulo);
            // On PC there is nothing to prepare, so the export is ready at once. On Android it
            // waits in Esperando until Atualizar sees PRONTA.
            if (!Plataforma.Android) { Etapa = EtapaDaSaida.Pronta; return; }
            // Android gets only the file name, not the PC path.
            try { Java.Pedir(Screen.width, Screen.height, segundos, Path.GetFileName(_arquivo)); }
            catch (Exception e) { Falhar(e); }
        }

        /// <summary>No celular, confere com o Android em que pé está a gravação. No computador não faz nada.</summary>
        public static void Atualizar()
        {
            // Finished states are not polled again, so Recado is read once and kept.
            if (!Plataforma.Android || Etapa == EtapaDaSaida.Nada || Etapa == EtapaDaSaida.Salvo || Etapa == EtapaDaSaida.Falhou) return;
            try
            {
                switch (Java.Estado())
                {
                    case Java.NADA:     Etapa = EtapaDaSaida.Nada; break;
                    // A late PRONTA must not move an export that is already recording back to
                    // Pronta.
                    case Java.PRONTA:   if (Etapa == EtapaDaSaida.Esperando) Etapa = EtapaDaSaida.Pronta; break;
                    // After Parar, Android can still report GRAVANDO for a while; Fechando must
                    // not fall back.
                    case Java.GRAVANDO: if (Etapa != EtapaDaSaida.Fechando) Etapa = EtapaDaSaida.Gravando; break;
                    case Java.FECHANDO: Etapa = EtapaDaSaida.Fechando; break;
                    case Java.SALVO:    Recado = Java.Recado(); Etapa = EtapaDaSaida.Salvo; break;
                    case Java.FALHOU:   Recado = Java.Recado(); Etapa = EtapaDaSaida.Falhou; break;
                }
            }
            catch (Exception e) { Falhar(e); }
        }

        static Sprite _icone;

        /// Ícone desenhado em traços, num quadrado de 96x96, com as bordas macias.
        public static Sprite Icone()
        {
            // If the check throws, the icon is simply rebuilt.
            try { if (_icone != null) return _icone; } catch (Exception) { }
            Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear; t.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[96 * 96];
            for (int j = 0; j < 96; j++)
                for (int i = 0; i < 96; i++)
                {
                    // Pixel centres, as fractions of the icon.
                    float x = (i + 0.5f) / 96f, y = (j + 0.5f) / 96f;
                    float tinta = 0;
                    foreach (float[] s in TRACOS)
                        tinta = Mathf.Max(tinta, Mathf.Clamp01(0.5f - (Distancia(x, y, s) - META) / MACIO));
                    // Stroke y runs down from the top, but row 0 of the texture is the bottom, so
                    // rows are flipped.
                    px[(95 - j) * 96 + i] = new Color32(255, 255, 255, (byte)(tinta * 255));
                }
            t.SetPixels32(px);
            t.Apply(false, false);
            // HideAndDontSave keeps Unity from unloading the texture on its own; the cached sprite
            // relies on that.
            t.hideFlags = HideFlags.HideAndDontSave;
            // With 96 pixels per unit, the sprite is one unit wide.
            _icone = Sprite.Create(t, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 96f);
            _icone.hideFlags = HideFlags.HideAndDontSave;
            return _icone;
        }

        // cada traço é um segmento, em frações do ícone: x e y do começo, x e y do fim
        static readonly float[][] TRACOS =
        {
            new[] { 0.500f, 0.620f, 0.500f, 0.140f },
            new[] { 0.280f, 0.360f, 0.500f, 0.140f },
            new[] { 0.720f, 0.360f, 0.500f, 0.140f },
            new[] { 0.160f, 0.600f, 0.160f, 0.840f },
            new[] { 0.160f, 0.840f, 0.840f, 0.840f },
            new[] { 0.840f, 0.840f, 0.840f, 0.600f },
        };
        // metade da espessura do traço e a largura da borda macia, em frações do ícone
        const float META = 0.0425f, MACIO = 0.0104166667f;

        static float Distancia(float x, float y, float[] s)
        {
            float dx = s[2] - s[0], dy = s[3] - s[1];
            float f = x - s[0], g = y - s[1];
            // Projects the point onto the segment, clamped to its ends; the Max guards against a
            // zero-length segment.
            float u = Mathf.Clamp01((f * dx + g * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float px = f - dx * u, py = g - dy * u;
            return Mathf.Sqrt(px * px + py * py);
        }

        /// <summary>Dá o sinal de largada. No computador abre a gravação; no celular faz o Android começar a gravar a tela.</summary>
        public static void Comecar()
        {
            // Only the first call after Pedir does anything.
            if (_comecou) return;
            _comecou = true;
            if (Plataforma.Android) { try { Java.Comecar(); } catch (Exception e) { Falhar(e); } return; }
            if (GravadorDeVideo.Comecar(_arquivo, _segundos, false, AoFecharNoPc)) Etapa = EtapaDaSaida.Gravando;
            else if (Etapa != EtapaDaSaida.Falhou) FalharNoPc();
        }

        /// <summary>Termina a gravação. Se for para cancelar, o arquivo some e nada é avisado.</summary>
        public static void Terminar(bool guardar)
        {
            if (Etapa == EtapaDaSaida.Nada || Etapa == EtapaDaSaida.Salvo || Etapa == EtapaDaSaida.Falhou) return;
            // AoFecharNoPc reads this, so a failed close after a cancel ends quietly in Nada.
            _cancelando = !guardar;
            if (Plataforma.Android)
            {
                // This is set before Parar so Atualizar won't move it back to Gravando.
                Etapa = EtapaDaSaida.Fechando;
                try { Java.Parar(guardar); } catch (Exception e) { Falhar(e); }
                return;
            }
            if (!GravadorDeVideo.Gravando) { Etapa = EtapaDaSaida.Nada; return; }
            Etapa = EtapaDaSaida.Fechando;
            GravadorDeVideo.Terminar(guardar, guardar ? "fim da edição" : "exportação cancelada");
        }

        static void AoFecharNoPc(string arquivo, bool ok)
        {
            // The recorder reports the final path; Mandar opens that one.
            if (ok) { _arquivo = arquivo; Etapa = EtapaDaSaida.Salvo; return; }
            if (_cancelando) { Etapa = EtapaDaSaida.Nada; return; }
            FalharNoPc();
        }

        static void FalharNoPc()
        {
            Etapa = EtapaDaSaida.Falhou;
            // The recorder's hint names a button that isn't shown here, so it is removed; a
            // generic message fills in if nothing is left.
            Recado = (GravadorDeVideo.Recado ?? "").Replace(" Clique em GRAVAR O VÍDEO DE NOVO.", "");
            if (Recado.Length == 0) Recado = "Não consegui gravar o vídeo.";
        }

        static void Falhar(Exception e)
        {
            Etapa = EtapaDaSaida.Falhou;
            // Only the update notice is shown to the player; anything else is reduced to a generic
            // message and logged.
            Recado = e is ExcecaoSemApp ? e.Message : "Não consegui exportar o vídeo.";
            Plugin.Registro.LogWarning("[editor] exportar: " + e.GetType().Name + ": " + e.Message);
        }

        /// <summary>Jogou a imagem pronta fora. Volta ao estado de antes de pedir.</summary>
        public static void Esquecer()
        {
            Etapa = EtapaDaSaida.Nada;
            if (!Plataforma.Android) return;
            try { Java.Esquecer(); }
            catch (Exception e) { Plugin.Registro.LogWarning("[editor] exportar: " + e.GetType().Name); }
        }

        /// <summary>Depois de pronto. No computador abre a pasta do vídeo; no celular entrega para mandar.</summary>
        public static string Mandar(string titulo)
        {
            try
            {
                // Returns null on success, otherwise the message to show.
                if (Plataforma.Android) return Java.Compartilhar(titulo) ? null : "Não consegui abrir o compartilhar.";
                if (!Plataforma.TemExplorer) return "Não dá para abrir a pasta aqui.";
                // /select opens Explorer with the file highlighted; the using block releases the
                // Process handle.
                using (System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + _arquivo + "\"")) { }
                return null;
            }
            catch (Exception e)
            {
                Plugin.Registro.LogWarning("[editor] mandar o vídeo: " + e.GetType().Name);
                return "Não consegui abrir.";
            }
        }

        /// <summary>O app mais recente daqui em diante tem o exportar. Um app antigo aberto no celular responde sem nada disso.</summary>
        sealed class ExcecaoSemApp : Exception
        {
            public ExcecaoSemApp() : base("Atualize o app BelreRen Mods para exportar vídeo no celular.") { }
        }

        /// <summary>A ponta Android, em JNI. O estado vem em inteiros fixos.</summary>
        static partial class Java
        {
            /// <summary>
            /// These must match the integers the Java side returns.
            /// </summary>
            public const int NADA = 0, PEDINDO = 1, ABRINDO = 2, PRONTA = 3, GRAVANDO = 4, FECHANDO = 5, SALVO = 6, FALHOU = 7;

            const string CLASSE = "dev/allofus/fusioncore/tools/ExportarVideo";
            static IntPtr _cl, _pedir, _comecar, _parar, _estado, _recado, _compartilhar, _esquecer;

            static IntPtr Metodo(IntPtr cl, string nome, string assinatura)
            {
                IntPtr m = AndroidJNI.GetStaticMethodID(cl, nome, assinatura);
                // A missing method means the installed app predates export, so the player is asked
                // to update.
                if (TemExcecao() || m == IntPtr.Zero) throw new ExcecaoSemApp();
                return m;
            }

            /// <summary>A classe do exportador e os seus métodos, achados uma vez (referência global, que vale fora do quadro).</summary>
            static void Preparar()
            {
                if (_cl != IntPtr.Zero) return;
                IntPtr cl = AndroidJNI.FindClass(CLASSE);
                if (TemExcecao() || cl == IntPtr.Zero) throw new ExcecaoSemApp();
                cl = AndroidJNI.NewGlobalRef(cl);
                _pedir = Metodo(cl, "pedir", "(Landroid/app/Activity;IIFLjava/lang/String;)I");
                _comecar = Metodo(cl, "comecar", "()I");
                _parar = Metodo(cl, "parar", "(Z)I");
                _estado = Metodo(cl, "estado", "()I");
                _recado = Metodo(cl, "recado", "()Ljava/lang/String;");
                _compartilhar = Metodo(cl, "compartilhar", "(Landroid/app/Activity;Ljava/lang/String;)Z");
                _esquecer = Metodo(cl, "esquecer", "()I");
                _cl = cl;
            }

            // método que pode estar faltando confere a existência antes e marca a exceção como tratada; depois de deixar exceção pendente, toda chamada JNI posterior falha e o jogo fecha na próxima tela
            static bool TemExcecao()
            {
                if (AndroidJNI.ExceptionOccurred() == IntPtr.Zero) return false;
                AndroidJNI.ExceptionClear();
                return true;
            }

            static readonly jvalue[] SEM_ARGUMENTOS = new jvalue[0];

            static void Chamar(IntPtr metodo, jvalue[] argumentos)
            {
                // The result is discarded; failures show up only as a pending exception, which
                // Checa reads.
                AndroidJNI.CallStaticIntMethod(_cl, metodo, argumentos);
            }

            static void Checa(string onde)
            {
                // Every JNI call is followed by a check, so no exception is left pending.
                if (TemExcecao()) throw new Exception("Java recusou em " + onde);
            }

            static IntPtr Atividade()
            {
                IntPtr up = AndroidJNI.FindClass("com/unity3d/player/UnityPlayer");
                Checa("UnityPlayer");
                IntPtr at = AndroidJNI.GetStaticObjectField(up, AndroidJNI.GetStaticFieldID(up, "currentActivity", "Landroid/app/Activity;"));
                Checa("currentActivity");
                if (at == IntPtr.Zero) throw new Exception("sem Activity");
                return at;
            }

            static IntPtr Texto(string s)
            {
                IntPtr t = AndroidJNI.NewStringUTF(s);
                Checa("NewStringUTF");
                return t;
            }

            public static void Pedir(int largura, int altura, float segundos, string nome)
            {
                Preparar();
                // The frame frees the activity and string local references, even when a call
                // throws.
                AndroidJNI.PushLocalFrame(16);
                try
                {
                    jvalue[] a = new jvalue[5];
                    // The order must match the Java signature: activity, width, height, seconds,
                    // name.
                    a[0].l = Atividade(); a[1].i = largura; a[2].i = altura; a[3].f = segundos; a[4].l = Texto(nome);
                    Chamar(_pedir, a);
                    Checa("pedir");
                }
                finally { AndroidJNI.PopLocalFrame(IntPtr.Zero); }
            }

            public static void Comecar() { Preparar(); Chamar(_comecar, SEM_ARGUMENTOS); Checa("comecar"); }

            public static void Parar(bool guardar)
            {
                Preparar();
                jvalue[] a = new jvalue[1]; a[0].z = guardar;
                Chamar(_parar, a);
                Checa("parar");
            }

            public static int Estado()
            {
                Preparar();
                int s = AndroidJNI.CallStaticIntMethod(_cl, _estado, SEM_ARGUMENTOS);
                Checa("estado");
                return s;
            }

            /// <summary>
            /// A null Java string becomes "".
            /// </summary>
            public static string Recado() { Preparar(); string s = AndroidJNI.CallStaticStringMethod(_cl, _recado, SEM_ARGUMENTOS); Checa("recado"); return s ?? ""; }

            public static void Esquecer() { Preparar(); Chamar(_esquecer, SEM_ARGUMENTOS); Checa("esquecer"); }

            public static bool Compartilhar(string titulo)
            {
                Preparar();
                AndroidJNI.PushLocalFrame(16);
                try
                {
                    jvalue[] a = new jvalue[2];
                    a[0].l = Atividade(); a[1].l = Texto(titulo);
                    bool abriu = AndroidJNI.CallStaticBooleanMethod(_cl, _compartilhar, a);
                    Checa("compartilhar");
                    return abriu;
                }
                finally { AndroidJNI.PopLocalFrame(IntPtr.Zero); }
            }
        }
    }
}
