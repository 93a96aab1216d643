using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PribeTia
{
    /// <summary>
    /// Sentinela de quedas: um arquivo na pasta do usuário que vale entre execuções. O jogo ESCREVE uma marca nele
    /// quando entra em algo que pode derrubar o jogo e APAGA quando sai. Se na próxima abertura a marca ainda está
    /// lá, o jogo caiu lá dentro: o grupo correspondente é desligado até a pessoa religar, e 2 quedas seguidas
    /// gravando ou assistindo desligam os grupos dessas partes.
    /// </summary>
    public static class Sentinela
    {
        /// <summary>
        /// This one lock guards every static field and each file rewrite, so two writes never
        /// interleave.
        /// </summary>
        private static readonly object _trava = new object();

        private static bool _aberta;
        private static bool _semPasta;
        private static string _caminho;   // onde está a sentinela neste celular

        // MOTIVO de cada grupo desligado, em texto para a pessoa ler.
        private static readonly Dictionary<string, string> _desligados = new Dictionary<string, string>(StringComparer.Ordinal);

        // Quedas seguidas no meio de uma gravação e no meio de um replay.
        private static int _sobrasGravando;
        private static int _sobrasAssistindo;

        private static bool PodeUsarODisco
        {
            get
            {
                // Once set, this stays true for the rest of the session, so the warning below is
                // logged only once.
                if (_semPasta) return false;
                if (Plataforma.TemPastaGravavel) return true;
                // Sem pasta onde escrever, a sentinela fica desligada nesta sessão e nada é escrito.
                _semPasta = true;
                Aviso("[replay] sentinela: nenhuma pasta gravável — sentinela DESLIGADA nesta sessão (nada é escrito)");
                return false;
            }
        }

        /// <summary>
        /// ONDE está a sentinela neste celular. Vazio fora do Android.
        /// </summary>
        public static string Arquivo
        {
            get
            {
                lock (_trava)
                {
                    return Plataforma.Android ? Caminho() : "";
                }
            }
        }

        private static string Caminho()
        {
            if (_caminho == null)
            {
                _caminho = System.IO.Path.Combine(Plataforma.PastaDoUsuario, "BelreRen Replay", ".sentinela");
            }
            return _caminho;
        }

        // Marcas das partes perigosas em que o jogo está agora.
        private static readonly List<string> _marcas = new List<string>();

        /// <summary>
        /// Lê o que sobrou do arquivo e trata as marcas de uma vez só (uma vez por execução).
        /// </summary>
        public static void Abrir()
        {
            if (!Plataforma.Android) return;
            lock (_trava)
            {
                if (_aberta) return;
                // Set before the disk check, so Abrir never retries in this run, even when the
                // disk can't be used.
                _aberta = true;
                if (!PodeUsarODisco) return;
                List<string> sobraram = new List<string>();
                try
                {
                    string caminho = Caminho();
                    if (System.IO.File.Exists(caminho))
                    {
                        // The file is one entry per line: "marca:<key>", "sobras-gravando=<n>",
                        // "sobras-assistindo=<n>" and "desligado:<key><TAB><reason>". Lines
                        // matching no prefix, such as the "#" header, are skipped.
                        foreach (string linha in System.IO.File.ReadAllLines(caminho))
                        {
                            string l = linha.Trim();
                            // The Substring offsets are the prefix lengths (6, 16, 18, 10, and 8
                            // below). Renaming a prefix means changing its number too. A failed
                            // int.TryParse leaves the counter at 0.
                            if (l.StartsWith("marca:", StringComparison.Ordinal))
                                sobraram.Add(l.Substring(6));
                            else if (l.StartsWith("sobras-gravando=", StringComparison.Ordinal))
                                int.TryParse(l.Substring(16), out _sobrasGravando);
                            else if (l.StartsWith("sobras-assistindo=", StringComparison.Ordinal))
                                int.TryParse(l.Substring(18), out _sobrasAssistindo);
                            else if (l.StartsWith("desligado:", StringComparison.Ordinal))
                            {
                                string resto = l.Substring(10);                 // chave<TAB>motivo
                                int tab = resto.IndexOf('\t');
                                string chave = tab < 0 ? resto : resto.Substring(0, tab);
                                // A line with no tab still disables its key, using a generic
                                // reason. An empty key is ignored.
                                string motivo = tab < 0 ? "o jogo caiu nesta parte antes" : resto.Substring(tab + 1);
                                if (chave.Length > 0) _desligados[chave] = motivo;
                            }
                        }
                    }
                }
                catch (Exception e) { Aviso("[replay] sentinela: não li o arquivo (" + e.Message + ") — sigo sem ela"); }

                string quando = System.DateTime.Now.ToString("dd/MM HH:mm");
                bool foiGravacao = false;
                bool foiReplay = false;
                foreach (string s in sobraram)
                {
                    if (s.StartsWith("ganchos:", StringComparison.Ordinal))
                    {
                        string nomes = s.Substring(8);
                        if (nomes.Length == 0) continue;
                        // The whole text after "ganchos:" is used as one group key. A later crash
                        // overwrites that key's reason.
                        _desligados[nomes] = "o jogo fechou/caiu instalando os ganchos '" + nomes + "' (" + quando + ")";
                        Aviso("[replay] sentinela: o jogo caiu instalando os ganchos '" + nomes + "' — grupo DESLIGADO até religar");
                    }
                    else if (s == "gravando") foiGravacao = true;
                    else if (s == "assistindo") foiReplay = true;
                    else if (s == "rede")
                    {
                        _desligados["rede"] = "o jogo fechou/caiu na primeira conexão HTTPS da sessão (" + quando
                                              + "). Se foi você que fechou o jogo, toque em RELIGAR TUDO";
                        Aviso("[replay] sentinela: o jogo caiu na primeira conexão HTTPS — Comunidade DESLIGADA até religar");
                    }
                }

                // The counters survive between runs through the "sobras-" lines. A replay crash in
                // run 1 makes the count 1 at the next open, and a second crash makes it 2, which
                // reaches DESLIGA_DE_CONTA_PROPRIA. A clean Limpar("assistindo") in between resets
                // it to 0.
                if (foiReplay)
                {
                    _sobrasAssistindo++;
                    Aviso("[replay] sentinela: o jogo fechou no meio de um replay (" + _sobrasAssistindo + "ª vez seguida)");
                    if (_sobrasAssistindo >= DESLIGA_DE_CONTA_PROPRIA)
                    {
                        // Assistir depende de dois grupos de ganchos: os dois são desligados.
                        foreach (string g in new string[] { "reuniao", "olhos" })
                        {
                            // A group that is already off keeps its first reason.
                            if (_desligados.ContainsKey(g)) continue;
                            _desligados[g] = "o jogo fechou duas vezes seguidas no meio de um replay (" + quando + ")";
                            Aviso("[replay] sentinela: ganchos '" + g + "' DESLIGADOS (2 quedas seguidas assistindo) — DIAGNÓSTICO → RELIGAR TUDO");
                        }
                    }
                }
                if (foiGravacao)
                {
                    _sobrasGravando++;
                    Aviso("[replay] sentinela: o jogo fechou no meio de uma gravação (" + _sobrasGravando + "ª vez seguida)");
                    // 1ª queda: a gravação segue; 2 seguidas desligam o gravador até a pessoa religar.
                    if (_sobrasGravando >= DESLIGA_DE_CONTA_PROPRIA && !_desligados.ContainsKey("gravador"))
                    {
                        _desligados["gravador"] = "o jogo fechou duas vezes seguidas no meio de uma gravação (" + quando + ")";
                        Aviso("[replay] sentinela: Gravador DESLIGADO (2 quedas seguidas gravando) — botão RELIGAR na aba HISTÓRICO");
                    }
                }

                // Marks left by the previous run have been consumed, and this write takes them off
                // disk so the next start doesn't count them again. A Marcar made before Abrir is
                // dropped here too.
                _marcas.Clear();
                Gravar();
            }
        }

        /// <summary>Marca que o jogo entrou na parte perigosa.</summary>
        public static void Marcar(string chave)
        {
            // The file is rewritten before the caller enters the risky part, so a crash inside it
            // leaves the mark on disk. The same key is stored only once.
            if (!Plataforma.Android || string.IsNullOrEmpty(chave) || !PodeUsarODisco) return;
            lock (_trava)
            {
                if (!_marcas.Contains(chave)) _marcas.Add(chave);
                Gravar();
            }
        }

        /// <summary>Tira a marca quando a parte perigosa terminou sem problema.</summary>
        public static void Limpar(string chave)
        {
            if (!Plataforma.Android || string.IsNullOrEmpty(chave) || !PodeUsarODisco) return;
            lock (_trava)
            {
                bool mudou = _marcas.Remove(chave);
                // Uma gravação ou um replay que terminou bem zera a contagem de quedas seguidas.
                if (chave == "gravando" && _sobrasGravando != 0) { _sobrasGravando = 0; mudou = true; }
                if (chave == "assistindo" && _sobrasAssistindo != 0) { _sobrasAssistindo = 0; mudou = true; }
                // When nothing changed, the file is not rewritten.
                if (mudou) Gravar();
            }
        }

        // Quedas seguidas no mesmo lugar que desligam o grupo sozinhas.
        private const int DESLIGA_DE_CONTA_PROPRIA = 2;

        /// <summary>Um grupo está desligado pela sentinela (queda por ele)?</summary>
        public static bool Desligado(string grupo)
        {
            return MotivoDesligado(grupo) != null;
        }

        /// <summary>
        /// POR QUE um grupo está desligado, em texto para a pessoa ler. Null se o grupo está ligado ou fora do Android.
        /// </summary>
        public static string MotivoDesligado(string grupo)
        {
            // A null key is handled here because Dictionary.TryGetValue throws on null.
            if (!Plataforma.Android || grupo == null) return null;
            lock (_trava)
            {
                string motivo;
                return _desligados.TryGetValue(grupo, out motivo) ? motivo : null;
            }
        }

        /// <summary>Todos os grupos desligados na hora, chave e motivo.</summary>
        public static KeyValuePair<string, string>[] Desligados()
        {
            if (!Plataforma.Android) return Array.Empty<KeyValuePair<string, string>>();
            // Callers get a copy, so they can use it after the lock is released.
            lock (_trava) return new List<KeyValuePair<string, string>>(_desligados).ToArray();
        }

        /// <summary>
        /// Religa um grupo desligado pela sentinela SEM apagar o arquivo inteiro. "gravador" zera também a
        /// contagem de quedas gravando.
        /// </summary>
        public static void Religar(string grupo)
        {
            if (!Plataforma.Android || grupo == null) return;
            lock (_trava)
            {
                _desligados.Remove(grupo);
                if (grupo == "gravador") _sobrasGravando = 0;
                Gravar();
            }
        }

        /// <summary>Religa TUDO e zera as contagens de quedas.</summary>
        public static void ReligarTudo()
        {
            if (!Plataforma.Android) return;
            lock (_trava)
            {
                _desligados.Clear();
                _sobrasGravando = 0;
                _sobrasAssistindo = 0;
                Gravar();
            }
        }

        /// <summary>
        /// Callers must hold _trava. The whole file is rewritten on each call.
        /// </summary>
        private static void Gravar()
        {
            if (!PodeUsarODisco) return;
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("# BelreRen Replay: sentinela de quedas (celular). Apagar este arquivo religa tudo.\n");
                foreach (string m in _marcas)
                    sb.Append("marca:").Append(m).Append('\n');
                // A counter of zero is not written, and a missing line reads back as 0.
                if (_sobrasGravando > 0) sb.Append("sobras-gravando=").Append(_sobrasGravando).Append('\n');
                if (_sobrasAssistindo > 0) sb.Append("sobras-assistindo=").Append(_sobrasAssistindo).Append('\n');
                // A reason's newlines and tabs become spaces because each entry is one line and
                // the first tab separates key from reason.
                foreach (KeyValuePair<string, string> grupo in _desligados)
                    sb.Append("desligado:").Append(grupo.Key).Append('\t')
                      .Append(grupo.Value.Replace('\n', ' ').Replace('\t', ' ')).Append('\n');
                string caminho = Caminho();
                Directory.CreateDirectory(Path.GetDirectoryName(caminho));
                System.IO.File.WriteAllText(caminho, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception e) { Aviso("[replay] sentinela: não gravei (" + e.Message + ")"); }
        }

        private static void Aviso(string t) { Diagnostico.LogarAviso(t); }
    }
}
