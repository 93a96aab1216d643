using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace PribeTia
{
    /// <summary>
    /// Uma fotografia do jogo no tempo <see cref="T"/> — em índices de jogador,
    /// na ordem de <see cref="Ids"/>, e não em id.
    ///
    /// Todos os arrays por jogador têm o mesmo tamanho, o de <see cref="Ids"/>.
    /// </summary>
    public sealed class EstadoDoInstante
    {
        public float T;

        public int[] Ids;

        /// <summary>
        /// VIVO, MORTO_KILL, MORTO_EJETADO ou MORTO_QUADRO (constantes de
        /// <see cref="Instantes"/>).
        /// </summary>
        public byte[] Morte;

        /// <summary>
        /// Tempo da morte; -1 onde não há.
        /// </summary>
        public float[] TMorte;

        /// <summary>
        /// Id de quem matou; -1 onde não há.
        /// </summary>
        public int[] Assassino;

        /// <summary>
        /// Índice, nos Atos, do ato que fez esta morte; -1 onde não há.
        /// </summary>
        public int[] AtoDaMorte;

        /// <summary>
        /// Corpo no chão: morto por kill, fora de reunião, depois da última
        /// reunião, e com assassino conhecido.
        /// </summary>
        public bool[] Corpo;

        /// <summary>
        /// T da morte desfeita por um revive; -1000 onde não houve.
        /// </summary>
        public float[] RevividoEm;

        /// <summary>
        /// Em quem o metamorfo está transformado; -1 onde não há.
        /// </summary>
        public int[] Transformado;

        /// <summary>
        /// Falso onde o jogador está fora do quadro gravado.
        /// </summary>
        public bool[] Presente;

        public bool[] NoDuto;

        public bool[] Invisivel;

        /// <summary>
        /// O duto em que o jogador está; -1 onde não há.
        /// </summary>
        public int[] DutoId;

        /// <summary>
        /// Os últimos de cada coisa até <see cref="T"/>; -1 onde não há.
        /// </summary>
        public float[] UltimaKill;

        public int[] AtoDaUltimaKill;
        public float[] UltimaHabilidade;
        public int[] IndiceDaUltimaHabilidade;

        /// <summary>
        /// Quantos atos aconteceram até aqui — inclusive os que caíram em
        /// <see cref="T"/> exatamente.
        /// </summary>
        public int ProxAto;

        public int ProxTarefa;

        public int[] PortasFechadas;

        public string[] Sistemas;

        public float[] SistemasDesde;

        /// <summary>
        /// A reunião que está rolando agora — null fora dela.
        /// </summary>
        public Ato Reuniao;

        /// <summary>
        /// <see cref="Instantes.FORA_DE_REUNIAO"/>, <see cref="Instantes.VOTANDO"/>
        /// ou <see cref="Instantes.RESULTADO"/>.
        /// </summary>
        public int Fase;

        public float ReuniaoFim = -1f;
        public float UltimaReuniao = -1f;
        public float FimUltimaReuniao = -1f;
        public int AtosDepoisDaChave;

        /// <summary>
        /// O T da chave de onde este estado partiu; -∞ se partiu do começo.
        /// </summary>
        public float ChaveT = float.NegativeInfinity;

        internal Dictionary<int, int> SlotDe;

        public int Slot(int id)
        {
            // Returns -1 when the id is not in the recording or no slot table is attached.
            return SlotDe != null && SlotDe.TryGetValue(id, out int s) ? s : -1;
        }

        public bool Morto(int id)
        {
            int s = Slot(id);
            // An unknown id is never reported dead.
            return s >= 0 && Morte[s] != Instantes.VIVO;
        }
    }

    /// <summary>
    /// O estado do jogo em qualquer instante, sem tocar no Unity — puro C#.
    ///
    /// Quando os Atos vêm em ordem de tempo, as consultas correm por busca
    /// binária, e <see cref="EstadoEm(float)"/> parte da chave anterior ao
    /// pedido, numa grade de <see cref="Passo"/> segundos calculada uma vez só
    /// em segundo plano. Sem ordem de tempo, fica a reconstituição do começo.
    /// </summary>
    public sealed class Instantes
    {
        public const byte VIVO = 0;
        public const byte MORTO_KILL = 1;
        public const byte MORTO_EJETADO = 2;
        public const byte MORTO_QUADRO = 3;

        public const int FORA_DE_REUNIAO = 0;
        public const int VOTANDO = 1;
        public const int RESULTADO = 2;

        /// <summary>
        /// Segundos depois de uma kill em que um jogador vivo no quadro conta
        /// como revivido.
        /// </summary>
        public const float REVIVE_DEPOIS = 1.5f;

        /// <summary>
        /// Folga, depois do instante, para achar o ato de uma morte vista no
        /// quadro.
        /// </summary>
        public const float MORTE_ADIANTE = 2f;

        /// <summary>
        /// Janela, para cada lado, em que um ato de metamorfo conta como perto.
        /// </summary>
        public const float METAMORFO_PERTO = 1f;

        public const float PASSO_QUADRO = 0.1f;

        /// <summary>
        /// Passo mínimo da grade de chaves, em segundos de replay.
        /// </summary>
        public const float PASSO_MINIMO = 5f;

        /// <summary>
        /// A grade nunca tem bem mais do que isto de chaves, seja qual for o
        /// tamanho da partida.
        /// </summary>
        public const int CHAVES_MAX = 240;

        public readonly Gravacao G;
        public readonly int[] Ids;

        private readonly Dictionary<int, int> _slot = new Dictionary<int, int>();
        private readonly float[] _tAto;          // tempo de cada Ato
        private readonly int[] _reuniaoApos;     // índice da `meeting,on` em curso por ato; -1
        private readonly Dictionary<Ato, float> _fim = new Dictionary<Ato, float>();
        private readonly Dictionary<Ato, Votacao> _votacao = new Dictionary<Ato, Votacao>();
        private readonly int[][] _mortesDe;      // por jogador: índices dos dois tipos de morte
        private readonly int[][] _metamorfoDe;   // por jogador: índices dos `metamorfo`
        private readonly int[][] _dutosDe;       // por jogador: índices dos `duto`
        private readonly int[][] _killsDe;        // por jogador: índices dos `kill`, por assassino
        private readonly int[][] _habilidadesDe; // por jogador: índices das habilidades
        private readonly bool _habilidadesOrdenadas;
        private readonly float[] _tPortas;       // por linha de Portas
        private readonly float[] _tSistemas;     // por linha de Sistemas
        private readonly float[] _tTarefas;      // por linha de TarefasFeitas
        private readonly float[][] _desde;       // por linha de Sistemas: o tempo em que cada grupo assumiu
        private volatile Chave[] _chaves;
        private volatile bool _cancelar;

        public readonly bool Ordenado;
        public readonly double MsIndice;
        public double MsChaves = -1;

        /// <summary>
        /// A exceção que abortou o cálculo das chaves, se houve.
        /// </summary>
        public string Erro;

        /// <summary>
        /// Tempo de derreter do corpo, quando conhecido; NaN usa
        /// <see cref="DERRETE_PADRAO"/>.
        /// </summary>
        public float TempoDeDerreter = float.NaN;
        public const float DERRETE_PADRAO = 15f;

        public const double TOLERANCIA_GRADE = 0.05;
        private const double QUADRO = 0.1;

        private static Instantes _atual;

        /// <summary>
        /// Passo da grade de chaves desta gravação (5 antes de calculada).
        /// </summary>
        public float Passo = 5f;

        public Instantes(Gravacao g)
        {
            var sw = Stopwatch.StartNew();
            G = g ?? throw new ArgumentNullException(nameof(g));
            Ids = new int[g.Gente.Count];
            int k = 0;
            foreach (int id in g.Gente.Keys)
            {
                Ids[k] = id;
                _slot[id] = k;
                k++;
            }

            List<Ato> atos = g.Atos;
            int n = atos.Count;
            _tAto = new float[n];
            _reuniaoApos = new int[n];
            var mortesPorSlot = NovasListas<int>(k);
            var metamorfoPorSlot = NovasListas<int>(k);
            var killsPorSlot = NovasListas<int>(k);

            bool ordenado = true;
            int aberta = -1;
            for (int i = 0; i < n; i++)
            {
                Ato a = atos[i];
                _tAto[i] = a.T;
                if (i > 0 && a.T < _tAto[i - 1])
                    ordenado = false;
                switch (a.Tipo)
                {
                    case TipoAto.ReuniaoOn: aberta = i; break;
                    case TipoAto.ReuniaoOff: aberta = -1; break;
                    case TipoAto.Kill:
                    {
                        // Kills are indexed twice: by victim among the deaths, and by killer among
                        // the kills. Ejections use A as the victim.
                        int me = Slot(a.B);
                        if (me >= 0)
                            mortesPorSlot[me].Add(i);
                        int k2 = Slot(a.A);
                        if (k2 >= 0)
                            killsPorSlot[k2].Add(i);
                        break;
                    }
                    case TipoAto.Ejetado:
                    {
                        int me = Slot(a.A);
                        if (me >= 0)
                            mortesPorSlot[me].Add(i);
                        break;
                    }
                    case TipoAto.Metamorfo:
                    {
                        int me = Slot(a.A);
                        if (me >= 0)
                            metamorfoPorSlot[me].Add(i);
                        break;
                    }
                }
                // Every act records the meeting open after it. An off with no open meeting just
                // clears it.
                _reuniaoApos[i] = aberta;
            }
            Ordenado = ordenado;

            // O fim de cada reunião: a `meeting,off` que a fecha, ou o fim da
            // gravação, se ela corta o debate.
            float fim = g.Duracao;
            // The loop walks backwards, so each meeting,on picks up the time of the next
            // meeting,off after it. A meeting never closed runs to Duracao.
            for (int i = n - 1; i >= 0; i--)
            {
                Ato a = atos[i];
                if (a.Tipo == TipoAto.ReuniaoOff)
                    fim = a.T;
                else if (a.Tipo == TipoAto.ReuniaoOn && !_fim.ContainsKey(a))
                    _fim[a] = fim;
            }
            // A votação de cada reunião: a primeira entre o começo dela e meio
            // segundo depois do fim.
            foreach (var par in _fim)
                foreach (Votacao v in g.Votacoes)
                    if (v.T >= par.Key.T && v.T <= par.Value + 0.5f)
                    {
                        _votacao[par.Key] = v;
                        break;
                    }

            _mortesDe = ParaArrays(mortesPorSlot);
            _metamorfoDe = ParaArrays(metamorfoPorSlot);

            var dutosPorSlot = NovasListas<int>(k);
            for (int i = 0; i < g.Dutos.Count; i++)
            {
                int q = Slot(g.Dutos[i].A);
                if (q >= 0)
                    dutosPorSlot[q].Add(i);
            }
            _dutosDe = ParaArrays(dutosPorSlot);

            _killsDe = ParaArrays(killsPorSlot);

            var habPorSlot = NovasListas<int>(k);
            bool habOrdenadas = true;
            for (int i = 0; i < g.Habilidades.Count; i++)
            {
                // The negated >= also marks the list as unordered when a time is NaN.
                if (i > 0 && !(g.Habilidades[i].T >= g.Habilidades[i - 1].T))
                    habOrdenadas = false;
                int s = Slot(g.Habilidades[i].A);
                if (s >= 0)
                    habPorSlot[s].Add(i);
            }
            _habilidadesDe = ParaArrays(habPorSlot);
            _habilidadesOrdenadas = habOrdenadas;

            // Portas, Sistemas e TarefasFeitas vêm ordenados: dá para achar
            // por busca.
            _tPortas = new float[g.Portas.Count];
            for (int i = 0; i < _tPortas.Length; i++)
                _tPortas[i] = g.Portas[i].Key;
            _tTarefas = new float[g.TarefasFeitas.Count];
            for (int i = 0; i < _tTarefas.Length; i++)
                _tTarefas[i] = g.TarefasFeitas[i].T;
            _tSistemas = new float[g.Sistemas.Count];
            _desde = new float[g.Sistemas.Count][];
            string[] anterior = null;
            float[] desdeAnterior = null;
            for (int s = 0; s < g.Sistemas.Count; s++)
            {
                var par = g.Sistemas[s];
                _tSistemas[s] = par.Key;
                string[] grupo = par.Value ?? new string[0];
                var desde = new float[grupo.Length];
                for (int j = 0; j < grupo.Length; j++)
                {
                    // O sistema que já estava na linha anterior continua desde
                    // quando assumiu.
                    int ja = anterior == null ? -1 : Array.IndexOf(anterior, grupo[j]);
                    desde[j] = ja >= 0 ? desdeAnterior[ja] : par.Key;
                }
                _desde[s] = desde;
                anterior = grupo;
                desdeAnterior = desde;
            }

            MsIndice = sw.Elapsed.TotalMilliseconds;
        }

        private static List<X>[] NovasListas<X>(int n)
        {
            var r = new List<X>[n];
            for (int i = 0; i < n; i++)
                r[i] = new List<X>();
            return r;
        }

        private static X[][] ParaArrays<X>(List<X>[] l)
        {
            var r = new X[l.Length][];
            for (int i = 0; i < l.Length; i++)
                r[i] = l[i].ToArray();
            return r;
        }

        public bool Pronto => _chaves != null;

        public int QuantasChaves
        {
            get
            {
                Chave[] chaves = _chaves;
                return chaves != null ? chaves.Length : 0;
            }
        }

        /// <summary>
        /// Índice do jogador de <paramref name="id"/>, em <see cref="Ids"/> —
        /// −1 se ele não está nesta gravação.
        /// </summary>
        public int Slot(int id) => _slot.TryGetValue(id, out int s) ? s : -1;

        /// <summary>
        /// Calcula as chaves: o estado acumulado a cada passo da grade, do
        /// começo até o último ato. Roda em segundo plano.
        /// </summary>
        public void CalcularChaves()
        {
            var sw = Stopwatch.StartNew();
            int n = _tAto.Length;
            if (!Ordenado)
            {
                MsChaves = sw.Elapsed.TotalMilliseconds;
                // An empty array, not null, marks the keys as done. Every query on an unordered
                // recording goes through DoZero anyway.
                _chaves = new Chave[0];
                return;
            }

            // The grid has to reach the last usable act even when Duracao is shorter, or invalid.
            // Finito(x) == x holds only for finite, non-negative times, so NaN, infinite and
            // negative ones are skipped.
            float t = Finito(G.Duracao);
            for (int i = n - 1; i >= 0; i--)
                if (Finito(_tAto[i]) == _tAto[i])
                {
                    t = Math.Max(t, _tAto[i]);
                    break;
                }

            // For a 1800 s match, t / 240 = 7.5 s, which gives keys at 0, 7.5, … 1800, 241 in all.
            // Short matches keep the 5 s minimum.
            Passo = Math.Max(PASSO_MINIMO, t / CHAVES_MAX);
            var lista = new List<Chave>();
            Chave c = new Chave(Ids.Length);
            int proximo = 0;
            for (int i = 0; ; i++)
            {
                // Cancelling leaves _chaves null, so Pronto stays false and queries keep replaying
                // without keys.
                if (_cancelar)
                    return;
                // Multiplying instead of adding Passo on each turn keeps the key times from
                // drifting.
                float ti = i * Passo;
                while (proximo < n && _tAto[proximo] <= ti)
                    Aplicar(c, proximo++);
                // c keeps absorbing acts, so each key stores its own copy of the arrays.
                Chave copia = c.Copia();
                copia.T = ti;
                copia.ProxAto = proximo;
                lista.Add(copia);
                // The loop stops only after a key at or past t, so the last act is always covered.
                if (ti >= t)
                    break;
            }
            MsChaves = sw.Elapsed.TotalMilliseconds;
            // The array is published only once it is complete, and the field is volatile. Readers
            // see either null or every key, never a half-built list.
            _chaves = lista.ToArray();
        }

        /// <summary>
        /// Manda o cálculo das chaves parar quando der.
        /// </summary>
        public void Cancelar()
        {
            _cancelar = true;
        }

        /// <summary>
        /// NaN, infinite and negative values all become 0.
        /// </summary>
        private static float Finito(float v) => float.IsNaN(v) || float.IsInfinity(v) || v < 0f ? 0f : v;

        private void Aplicar(Chave c, int i)
        {
            Ato a = G.Atos[i];
            switch (a.Tipo)
            {
                case TipoAto.Kill:
                {
                    int q = Slot(a.B);
                    // Only the first death counts. Any later kill or ejection of someone already
                    // dead changes nothing.
                    if (q >= 0 && c.Morte[q] == VIVO)
                    {
                        c.Morte[q] = MORTO_KILL;
                        c.TMorte[q] = a.T;
                        c.Assassino[q] = a.A;
                        c.AtoDaMorte[q] = i;
                    }
                    break;
                }
                case TipoAto.Ejetado:
                {
                    int q = Slot(a.A);
                    if (q >= 0 && c.Morte[q] == VIVO)
                    {
                        c.Morte[q] = MORTO_EJETADO;
                        c.TMorte[q] = a.T;
                        c.Assassino[q] = -1;
                        c.AtoDaMorte[q] = i;
                    }
                    break;
                }
                case TipoAto.Metamorfo:
                {
                    int q = Slot(a.A);
                    if (q >= 0)
                    {
                        // Autoalvo e -1 desfazem a transformação; as outras não
                        // valem dentro de reunião.
                        bool certo = a.B == a.A || a.B < 0;
                        // Undoing a transformation always applies. Taking a new shape is ignored
                        // while a meeting is open.
                        if (certo || c.Reuniao < 0)
                            c.Transf[q] = certo ? -1 : a.B;
                    }
                    break;
                }
                case TipoAto.ReuniaoOn:
                    c.Reuniao = i;
                    c.UltimaOn = i;
                    // Reunião nova desfaz as transformações.
                    for (int j = 0; j < c.Transf.Length; j++)
                        c.Transf[j] = -1;
                    break;
                case TipoAto.ReuniaoOff:
                    c.Reuniao = -1;
                    c.UltimaOff = i;
                    break;
            }
            c.ProxAto = i + 1;
        }

        private Chave DoZero(float t, out int aplicados)
        {
            var c = new Chave(Ids.Length);
            aplicados = 0;
            int i = 0;
            while (i < _tAto.Length && _tAto[i] <= t)
            {
                Aplicar(c, i);
                aplicados++;
                i++;
            }
            c.ProxAto = i;
            return c;
        }

        /// <summary>
        /// Estado em <paramref name="t"/>, com os últimos atos de cada jogador.
        /// </summary>
        public EstadoDoInstante EstadoEm(float t, float tempoDeDerreter)
        {
            EstadoDoInstante e = EstadoSemAncoras(t, tempoDeDerreter);
            PreencherAncoras(e, t);
            return e;
        }

        /// <summary><see cref="EstadoEm(float, float)"/> com o
        /// <see cref="TempoDeDerreter"/>, ou <see cref="DERRETE_PADRAO"/> se não
        /// for conhecido.</summary>
        public EstadoDoInstante EstadoEm(float t)
        {
            float ed = TempoDeDerreter;
            return EstadoEm(t, float.IsNaN(ed) ? DERRETE_PADRAO : ed);
        }

        private void PreencherAncoras(EstadoDoInstante e, float t)
        {
            int n = Ids.Length;
            e.UltimaKill = new float[n];
            e.AtoDaUltimaKill = new int[n];
            e.UltimaHabilidade = new float[n];
            e.IndiceDaUltimaHabilidade = new int[n];
            List<Ato> atos = G.Atos;
            List<Ato> habs = G.Habilidades;
            for (int i = 0; i < n; i++)
            {
                int iKill = -1;
                int[] m = _killsDe[i];
                if (Ordenado)
                {
                    iKill = UltimaIdxAte(m, _tAto, t);
                }
                else
                {
                    int id = Ids[i];
                    for (int j = 0; j < _tAto.Length; j++)
                    {
                        if (_tAto[j] > t)
                            break;
                        if (atos[j].Tipo == TipoAto.Kill && atos[j].A == id)
                            iKill = j;
                    }
                }
                e.AtoDaUltimaKill[i] = iKill;
                e.UltimaKill[i] = iKill >= 0 ? _tAto[iKill] : -1f;

                int iH = -1;
                int[] ms = _habilidadesDe[i];
                if (_habilidadesOrdenadas)
                {
                    iH = UltimaAte(ms, habs, t);
                }
                else
                {
                    for (int j = 0; j < ms.Length; j++)
                        if (habs[ms[j]].T <= t)
                            iH = ms[j];
                }
                e.IndiceDaUltimaHabilidade[i] = iH;
                e.UltimaHabilidade[i] = iH >= 0 ? habs[iH].T : -1f;
            }
        }

        private EstadoDoInstante EstadoSemAncoras(float t, float tempoDeDerreter)
        {
            int n = Ids.Length;
            int k = _tAto.Length;
            Chave c;
            int andados = 0;
            float ancora = float.NegativeInfinity;
            Chave[] chaves = _chaves;
            if (!Ordenado)
            {
                c = DoZero(t, out andados);
            }
            else
            {
                int idx = chaves != null ? UltimaAte(chaves, t) : -1;
                if (idx >= 0)
                {
                    // The stored key is copied because the acts after it, and the frame
                    // corrections below, write into these arrays. The state then owns them.
                    c = chaves[idx].Copia();
                    ancora = chaves[idx].T;
                }
                else
                {
                    // While the keys are still being computed, or failed, the replay starts from
                    // the beginning.
                    c = new Chave(n);
                }
                int i = c.ProxAto;
                // Os atos que a chave ainda não viu, até t inclusive.
                while (i < k && _tAto[i] <= t)
                {
                    Aplicar(c, i);
                    i++;
                    andados++;
                }
                c.ProxAto = i;
            }

            var e = new EstadoDoInstante
            {
                T = t,
                Ids = Ids,
                SlotDe = _slot,
                Morte = c.Morte,
                TMorte = c.TMorte,
                Assassino = c.Assassino,
                AtoDaMorte = c.AtoDaMorte,
                Corpo = new bool[n],
                RevividoEm = new float[n],
                Transformado = new int[n],
                Presente = new bool[n],
                NoDuto = new bool[n],
                Invisivel = new bool[n],
                DutoId = new int[n],
                ProxAto = c.ProxAto,
                ChaveT = ancora,
                AtosDepoisDaChave = andados,
            };

            List<Ato> atos = G.Atos;
            Ato reuniao = c.Reuniao >= 0 ? atos[c.Reuniao] : null;
            float ultOn = c.UltimaOn >= 0 ? atos[c.UltimaOn].T : -1f;
            e.Reuniao = reuniao;
            e.UltimaReuniao = ultOn;
            e.FimUltimaReuniao = c.UltimaOff >= 0 ? atos[c.UltimaOff].T : -1f;
            if (reuniao != null)
            {
                e.ReuniaoFim = FimDaReuniao(reuniao);
                // The phase changes to RESULTADO from the vote's own time onward, not at the end
                // of the meeting.
                e.Fase = _votacao.TryGetValue(reuniao, out Votacao v) && t >= v.T
                    ? RESULTADO
                    : VOTANDO;
            }

            int q = G.T.Length != 0 ? G.Quadro(t) : -1;

            for (int s = 0; s < n; s++)
            {
                int id = Ids[s];
                e.RevividoEm[s] = -1000f;
                e.Presente[s] = true;
                e.DutoId[s] = -1;
                int alvo = c.Transf[s];

                if (q >= 0)
                {
                    int coluna;
                    // A player with no column in the frame table counts as absent, the same as the
                    // 255 flag.
                    byte flags = Gravacao.AUSENTE; // 255: fora do quadro
                    if (G.Coluna.TryGetValue(id, out coluna))
                        flags = G.F[q, coluna];

                    if (flags == Gravacao.AUSENTE)
                    {
                        e.Presente[s] = false;
                    }
                    else
                    {
                        bool morto = (flags & 0x04) != 0;
                        bool noDuto = (flags & 0x02) != 0;
                        bool invisivel = (flags & 0x08) != 0;

                        // The frame shows the player dead, yet no kill or ejection exists up to
                        // MORTE_ADIANTE seconds ahead. The death time is the queried t, so it
                        // moves with t until an act covers it. Legado recordings skip every frame
                        // correction.
                        if (morto && e.Morte[s] == VIVO
                            && !G.Legado
                            && !AtoDeMorteEntre(id, -1000f, t + MORTE_ADIANTE))
                        {
                            // Morto no quadro sem ato de morte.
                            e.Morte[s] = MORTO_QUADRO;
                            e.TMorte[s] = t;
                            e.Assassino[s] = -1;
                            e.AtoDaMorte[s] = -1;
                        }
                        else if (!morto && e.Morte[s] != VIVO && !G.Legado)
                        {
                            // Vivo no quadro depois de uma kill: revivido.
                            Ato anterior = UltimaMorte(id, t);
                            // Only a kill can be undone, never an ejection, and only once the
                            // frame time is more than REVIVE_DEPOIS after it. A body still flagged
                            // alive in the first 1.5 s therefore stays dead.
                            if (anterior != null && anterior.Tipo == TipoAto.Kill
                                && G.T[q] - anterior.T > REVIVE_DEPOIS)
                            {
                                e.RevividoEm[s] = anterior.T;
                                e.Morte[s] = VIVO;
                                e.TMorte[s] = -1f;
                                e.Assassino[s] = -1;
                                e.AtoDaMorte[s] = -1;
                            }
                        }
                        bool vivo = e.Morte[s] == VIVO;
                        e.NoDuto[s] = vivo && noDuto;
                        e.Invisivel[s] = vivo && invisivel;
                        if (vivo && !G.Legado)
                        {
                            int novo = (flags & 0x10) == 0 || G.Alvo == null ? -1 : G.Alvo[q, coluna];
                            // The frame can never put a transformation in place during a meeting.
                            if (reuniao != null && novo >= 0)
                                novo = -1;
                            // Outside a meeting, the frame overrides the act-derived shape only
                            // when no metamorfo act is within METAMORFO_PERTO seconds. Inside one,
                            // the frame always wins.
                            if (novo != alvo && (reuniao != null || !MetamorfoPerto(id, t)))
                                alvo = novo;
                        }
                    }
                }

                // The dead are never shown transformed.
                e.Transformado[s] = e.Morte[s] == VIVO ? alvo : -1;

                if (e.Morte[s] == MORTO_KILL)
                {
                    int assassino = e.Assassino[s];
                    bool conhecido = Slot(assassino) >= 0;
                    // A body killed by a Viper counts as melted once tempoDeDerreter seconds have
                    // passed since the death. With the default 15, a kill at 100 leaves no body
                    // after 115.
                    bool vibora = conhecido
                        && G.Gente.TryGetValue(assassino, out Pessoa quem)
                        && EhVibora(quem.Papel) && t - e.TMorte[s] > tempoDeDerreter;
                    // Only a kill after the start of the latest meeting leaves a body, and none is
                    // shown during a meeting. An unknown killer leaves no body either.
                    e.Corpo[s] = reuniao == null && e.TMorte[s] > ultOn && !vibora && conhecido;
                }
                if (e.NoDuto[s])
                {
                    int di = UltimaAte(_dutosDe[s], G.Dutos, t);
                    if (di >= 0)
                    {
                        Ato d = G.Dutos[di];
                        // A duct id is reported only for a flagged act or a "mover" act. Otherwise
                        // the player is in a duct with id -1.
                        e.DutoId[s] = d.Flag || d.Texto == "mover" ? d.B : -1;
                    }
                }
            }

            // This is the count of tasks at or before t, since the search returns the last index
            // or -1.
            e.ProxTarefa = UltimaAte(_tTarefas, t) + 1;
            e.PortasFechadas = PortasEm(t);
            int si = UltimaAte(_tSistemas, t);
            e.Sistemas = si >= 0 ? G.Sistemas[si].Value : null;
            e.SistemasDesde = si >= 0 ? _desde[si] : null;
            return e;
        }

        public static bool EhVibora(string papel)
        {
            // The match is case-sensitive, with only surrounding spaces trimmed.
            return papel != null && papel.Trim() == "Viper";
        }

        /// <summary>
        /// A <c>meeting,on</c> em curso no instante dado, ou null.
        /// </summary>
        public Ato ReuniaoEm(float t)
        {
            if (!Ordenado)
                return G.ReuniaoEm(t);
            int i = UltimaAte(_tAto, t);
            // The meeting is taken from the last act at or before t. Before the first act there is
            // none.
            return i < 0 || _reuniaoApos[i] < 0 ? null : G.Atos[_reuniaoApos[i]];
        }

        public float FimDaReuniao(Ato inicio) => inicio != null && _fim.TryGetValue(inicio, out float f) ? f : G.FimDaReuniao(inicio);

        public Votacao VotacaoDa(Ato inicio)
        {
            if (inicio == null)
                return null;
            if (_votacao.TryGetValue(inicio, out Votacao v))
                return v;
            // A meeting known to the index but without a matched vote returns null and does not
            // fall back to G.
            return _fim.ContainsKey(inicio) ? null : G.VotacaoDa(inicio);
        }

        public Ato UltimaMorte(int id, float t)
        {
            int s = Slot(id);
            if (s < 0 || !Ordenado)
            {
                Ato u = null;
                foreach (Ato a in G.Atos)
                {
                    if (a.T > t)
                        break;
                    if ((a.Tipo == TipoAto.Kill && a.B == id)
                        || (a.Tipo == TipoAto.Ejetado && a.A == id))
                        u = a;
                }
                return u;
            }
            int i = UltimaMorteIdx(s, t);
            return i < 0 ? null : G.Atos[i];
        }

        public bool AtoDeMorteEntre(int id, float de, float ate)
        {
            int s = Slot(id);
            if (s < 0 || !Ordenado)
            {
                foreach (Ato a in G.Atos)
                {
                    if (a.T > ate)
                        break;
                    if (a.T <= de)
                        continue;
                    if ((a.Tipo == TipoAto.Kill && a.B == id)
                        || (a.Tipo == TipoAto.Ejetado && a.A == id))
                        return true;
                }
                return false;
            }
            return TemMorteEntre(s, de, ate);
        }

        /// <summary>
        /// Se há um ato de metamorfo de <paramref name="id"/> a até
        /// <see cref="METAMORFO_PERTO"/> segundos de <paramref name="t"/>.
        /// </summary>
        public bool MetamorfoPerto(int id, float t)
        {
            int s = Slot(id);
            if (s < 0 || !Ordenado)
            {
                foreach (Ato a in G.Atos)
                {
                    if (a.T > t + 1f)
                        break;
                    if (a.T >= t - 1f && a.Tipo == TipoAto.Metamorfo && a.A == id)
                        return true;
                }
                return false;
            }
            return MetamorfoPertoSlot(s, t);
        }

        public int[] PortasEm(float t)
        {
            int i = UltimaAte(_tPortas, t);
            return i < 0 ? null : G.Portas[i].Value;
        }

        public string[] SistemasEm(float t)
        {
            int i = UltimaAte(_tSistemas, t);
            return i < 0 ? null : G.Sistemas[i].Value;
        }

        /// <summary>
        /// Desde quando o sistema <paramref name="nome"/> está na linha de
        /// Sistemas do instante dado, ou -1.
        /// </summary>
        public float DesdeQuando(string nome, float t)
        {
            int i = UltimaAte(_tSistemas, t);
            if (i < 0)
                return -1f;
            string[] atual = G.Sistemas[i].Value;
            int pos = atual == null ? -1 : Array.IndexOf(atual, nome);
            return pos < 0 ? -1f : _desde[i][pos];
        }

        /// <summary>
        /// Tarefas feitas até o instante dado, inclusive.
        /// </summary>
        public int TarefasAte(float t)
        {
            return UltimaAte(_tTarefas, t) + 1;
        }

        /// <summary>
        /// Anda <paramref name="passos"/> quadros de 0,1 s a partir de
        /// <paramref name="clipe"/>, na grade de quadros, preso entre 0 e
        /// <paramref name="duracao"/>.
        /// </summary>
        public static float PassoNaGrade(float clipe, int passos, float duracao)
        {
            return (float)PassoNaGrade(clipe, passos, duracao, TOLERANCIA_GRADE);
        }

        public static double PassoNaGrade(double clipe, int passos, double duracao, double tolerancia)
        {
            return PassoNaGrade(clipe, passos, duracao, tolerancia, out _);
        }

        public static double PassoNaGrade(double clipe, int passos, double duracao,
            double tolerancia, out bool preso)
        {
            double razao = clipe / QUADRO;

            double degrau;
            // Before moving, a clip within the tolerance, in frames, below a grid point counts as
            // being on it. With clipe 1.298: razao 12.98, floor(13.03) = 13, +1 gives 1.4. With
            // clipe 1.23: floor(12.35) = 12, +1 gives 1.3.
            if (passos > 0)
                degrau = Math.Floor(razao + tolerancia) + passos;
            else if (passos < 0)
                degrau = Math.Ceiling(razao - tolerancia) + passos;
            else
                degrau = Math.Round(razao);

            // Rounding to 4 decimals strips binary drift such as 1.3000000000000003, so equal grid
            // points compare equal.
            double valor = Math.Round(degrau * QUADRO, 4);

            preso = false;
            if (valor < 0.0)
            {
                valor = 0.0;
                preso = true;
            }
            if (valor > duracao)
            {
                valor = duracao;
                preso = true;
            }
            return valor;
        }

        private static double OrigemDoClipe(double clipe, double duracao)
        {
            if (clipe < 0.0)
                clipe = 0.0;
            double razao = clipe / QUADRO;
            double inicio = Math.Round(razao);
            // The clip snaps to the grid only when it is within the tolerance, in frames, of a
            // grid point. 1.2004 gives razao 12.004, which is 0.004 away, so it becomes 1.2. 1.23
            // is 0.3 away and stays as it is.
            double alvo = Math.Abs(razao - inicio) <= TOLERANCIA_GRADE
                ? Math.Round(inicio * QUADRO, 4)
                : clipe;
            return alvo > duracao ? duracao : alvo;
        }

        /// <summary>
        /// O clipe depois de <paramref name="passos"/> quadros a partir de
        /// <paramref name="t"/>; parte do clipe lembrado em
        /// <paramref name="mem"/> quando ele é deste mesmo dono e instante.
        /// </summary>
        public static double ClipeDoPasso(float t, int passos, float duracao, int cortes,
            object dono, Func<float, float> paraClipe, MemoriaDoPasso mem, out bool daMemoria)
        {
            return ClipeDoPasso(t, passos, duracao, cortes, dono, paraClipe, mem,
                out daMemoria, out _, out _);
        }

        public static double ClipeDoPasso(float t, int passos, float duracao, int cortes,
            object dono, Func<float, float> paraClipe, MemoriaDoPasso mem, out bool daMemoria,
            out double origem, out int saldo)
        {
            // Memory is used only when the owner, the instant, the duration and the cut count all
            // match exactly. A fresh memory has T = NaN, and NaN never compares equal, so it never
            // matches.
            daMemoria = mem != null && dono != null && mem.Dono == dono
                && mem.Clipe >= 0.0
                && mem.T == t && mem.Duracao == duracao && mem.Cortes == cortes;

            double clipe;
            double folga;
            if (daMemoria)
            {
                clipe = mem.Clipe;
                // A remembered clip already sits on the grid, so only float noise is allowed for.
                // A clip from paraClipe gets the full grid tolerance.
                folga = 1e-06;
                origem = mem.Origem;
                saldo = mem.Saldo;
                // An origin of -1 means none was stored, as with the short Lembrar overload. It is
                // rebuilt from the clip and the count restarts.
                if (origem < 0.0)
                {
                    origem = OrigemDoClipe(clipe, duracao);
                    saldo = 0;
                }
            }
            else
            {
                float c = paraClipe != null ? paraClipe(t) : t;
                clipe = float.IsNaN(c) || c < 0f ? 0.0 : c;
                folga = TOLERANCIA_GRADE;
                origem = OrigemDoClipe(clipe, duracao);
                saldo = 0;
            }

            long total = (long)saldo + passos;
            // When the steps taken since the origin add up to zero, the exact origin comes back.
            // For example, +3 and then -3 returns the same value and does not build up rounding.
            if (total == 0)
            {
                saldo = 0;
                return origem;
            }

            double destino = PassoNaGrade(clipe, passos, duracao, folga, out bool preso);
            // A clamped step or a running count that no longer fits in an int makes the landed
            // clip the new origin. Later steps then count from there, not from an origin they can
            // no longer come back to.
            if (preso || total > int.MaxValue || total < int.MinValue)
            {
                origem = destino;
                saldo = 0;
            }
            else
            {
                saldo = (int)total;
            }
            return destino;
        }

        public static void Lembrar(MemoriaDoPasso mem, object dono, float tCaiu, double clipe, float duracao, int cortes)
        {
            Lembrar(mem, dono, tCaiu, clipe, duracao, cortes, -1.0, 0);
        }

        public static void Lembrar(MemoriaDoPasso mem, object dono, float tCaiu, double clipe, float duracao, int cortes, double origem, int saldo)
        {
            if (mem == null)
                return;
            mem.Dono = dono;
            mem.T = tCaiu;
            mem.Clipe = clipe;
            mem.Duracao = duracao;
            mem.Cortes = cortes;
            mem.Origem = origem;
            // Without an origin there is nothing to count from, so the count is stored as zero.
            mem.Saldo = origem < 0.0 ? 0 : saldo;
        }

        private int UltimaMorteIdx(int s, float t)
        {
            int[] m = _mortesDe[s];
            int a = 0, b = m.Length - 1, r = -1;
            while (a <= b)
            {
                int x = (a + b) >> 1;
                if (_tAto[m[x]] <= t)
                {
                    r = x;
                    a = x + 1;
                }
                else
                    b = x - 1;
            }
            return r < 0 ? -1 : m[r];
        }

        private bool TemMorteEntre(int s, float de, float ate)
        {
            int[] m = _mortesDe[s];
            int a = 0, b = m.Length;
            while (a < b)
            {
                int x = (a + b) >> 1;
                // This finds the first death strictly after de, so the window is (de, ate].
                if (_tAto[m[x]] <= de)
                    a = x + 1;
                else
                    b = x;
            }
            return a < m.Length && _tAto[m[a]] <= ate;
        }

        private bool MetamorfoPertoSlot(int s, float t)
        {
            int[] m = _metamorfoDe[s];
            float de = t - METAMORFO_PERTO, ate = t + METAMORFO_PERTO;
            int a = 0, b = m.Length;
            while (a < b)
            {
                int x = (a + b) >> 1;
                // This finds the first metamorfo act at or after t - 1, and the window is
                // inclusive on both sides, as in the unindexed branch.
                if (_tAto[m[x]] < de)
                    a = x + 1;
                else
                    b = x;
            }
            return a < m.Length && _tAto[m[a]] <= ate;
        }

        private static int UltimaIdxAte(int[] idx, float[] tempos, float t)
        {
            int a = 0, b = idx.Length - 1, r = -1;
            while (a <= b)
            {
                int x = (a + b) >> 1;
                if (tempos[idx[x]] <= t)
                {
                    r = x;
                    a = x + 1;
                }
                else
                    b = x - 1;
            }
            return r < 0 ? -1 : idx[r];
        }

        /// <summary>
        /// Returns the last index whose time is ≤ t, or -1. The values must be ascending.
        /// </summary>
        private static int UltimaAte(float[] v, float t)
        {
            int a = 0, b = v.Length - 1, r = -1;
            while (a <= b)
            {
                int x = (a + b) >> 1;
                if (v[x] <= t)
                {
                    r = x;
                    a = x + 1;
                }
                else
                    b = x - 1;
            }
            return r;
        }

        private static int UltimaAte(Chave[] v, float t)
        {
            int a = 0, b = v.Length - 1, r = -1;
            while (a <= b)
            {
                int x = (a + b) >> 1;
                if (v[x].T <= t)
                {
                    r = x;
                    a = x + 1;
                }
                else
                    b = x - 1;
            }
            return r;
        }

        private static int UltimaAte(int[] idx, List<Ato> lista, float t)
        {
            int a = 0, b = idx.Length - 1, r = -1;
            while (a <= b)
            {
                int x = (a + b) >> 1;
                if (lista[idx[x]].T <= t)
                {
                    r = x;
                    a = x + 1;
                }
                else
                    b = x - 1;
            }
            return r < 0 ? -1 : idx[r];
        }

        /// <summary>
        /// Os Instantes da gravação, com as chaves calculadas em segundo plano
        /// na primeira vez; o anterior, de outra gravação, é cancelado.
        /// </summary>
        public static Instantes Obter(Gravacao g)
        {
            if (g == null)
                return null;
            lock (_trava)
            {
                // The same recording object reuses its instance and its keys. A different one
                // cancels the old computation first, so only one background thread does useful
                // work.
                if (_atual != null && ReferenceEquals(_atual.G, g))
                    return _atual;
                if (_atual != null)
                    _atual.Cancelar();
                var inst = new Instantes(g);
                _atual = inst;
                var fio = new Thread(() =>
                {
                    try
                    {
                        inst.CalcularChaves();
                    }
                    catch (Exception erro)
                    {
                        // On failure _chaves stays null. Pronto stays false, and every query
                        // replays from the start.
                        inst.Erro = erro.GetType().Name + ": " + erro.Message;
                    }
                })
                {
                    IsBackground = true,
                    Name = "PribeTia-instantes",
                    Priority = ThreadPriority.BelowNormal,
                };
                fio.Start();
                return inst;
            }
        }

        public static void Esquecer()
        {
            lock (_trava)
            {
                if (_atual != null)
                    _atual.Cancelar();
                _atual = null;
            }
        }

        private static readonly object _trava = new object();

        private sealed class Chave
        {
            public int ProxAto;
            public byte[] Morte;
            public float[] TMorte;
            public int[] Assassino;
            public int[] AtoDaMorte;
            public int[] Transf;
            public float T = float.NegativeInfinity;
            public int Reuniao = -1;
            public int UltimaOn = -1;
            public int UltimaOff = -1;

            public Chave(int n)
            {
                Morte = new byte[n];
                TMorte = new float[n];
                Assassino = new int[n];
                AtoDaMorte = new int[n];
                // Morte is left at zero, which is VIVO. Every other per-player field starts at -1,
                // meaning none.
                Transf = new int[n];
                for (int i = 0; i < n; i++)
                {
                    TMorte[i] = -1f;
                    Assassino[i] = -1;
                    AtoDaMorte[i] = -1;
                    Transf[i] = -1;
                }
            }

            private Chave()
            {
            }

            public Chave Copia()
            {
                return new Chave
                {
                    T = T,
                    ProxAto = ProxAto,
                    Reuniao = Reuniao,
                    UltimaOn = UltimaOn,
                    UltimaOff = UltimaOff,
                    Morte = (byte[])Morte.Clone(),
                    TMorte = (float[])TMorte.Clone(),
                    Assassino = (int[])Assassino.Clone(),
                    AtoDaMorte = (int[])AtoDaMorte.Clone(),
                    Transf = (int[])Transf.Clone(),
                };
            }
        }

        /// <summary>
        /// Memória do passo, por câmera: o instante em que o último passo caiu
        /// e o clipe e a origem que ele produziu. O dono é uma referência opaca.
        /// </summary>
        public sealed class MemoriaDoPasso
        {
            public object Dono;
            public int Saldo;
            /// <summary>
            /// A NaN instant never equals any t, so a cleared memory is never reused.
            /// </summary>
            public float T = float.NaN;
            public float Duracao = -1f;
            public int Cortes = -1;
            public double Clipe = -1.0;
            public double Origem = -1.0;

            public void Esquecer()
            {
                Dono = null;
                T = float.NaN;
                Clipe = -1.0;
                Duracao = -1f;
                Cortes = -1;
                Origem = -1.0;
                Saldo = 0;
            }
        }
    }
}
