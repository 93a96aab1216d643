using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PribeTia;

public static partial class Salvar
{
    // ======================================================================
    //  PUBLICAR
    // ======================================================================

    static void AplicarPublicado(CaixaPublicar.Resultado r)
    {
        if (r == null) return;
        string titulo = Textos.Limpo(r.Titulo, 48);
        if (!r.Ok)
        {
            MostrarCartao(new Cartao
            {
                Titulo = "Salvo, mas não publiquei: " + r.Erro + ". Tente de novo pelo PUBLICAR da aba SALVOS.",
                Borda = false
            }, 10f);
            return;
        }
        string aviso;
        if (r.Fila == 2) aviso = GravadorDeVideo.RECADO_FILA_CHEIA;
        else if (r.Salvo != null && r.Salvo.Duracao > 1800.5f)
            aviso = "Entrou sem vídeo (mais de " + Gravacao.Relogio(1800f) + "): quem abrir assiste no mapa.";
        else aviso = "O vídeo grava quando você sair do replay ("
            + Gravacao.Relogio(r.Salvo != null ? r.Salvo.Duracao : 0f)
            + ", em tempo real).";
        if (r.Ressalva != null) aviso = "Atenção: " + r.Ressalva + " " + aviso;
        MostrarCartao(new Cartao
        {
            Titulo = Ok + " PUBLICADO  \"" + titulo + "\"",
            Linha2 = aviso,
            Salvo = r.Salvo
        }, 12f);
    }


    /// <summary>
    /// When whole-match mode is off, the cap is 3:00 or the target's own length, whichever is
    /// larger. A target with 240 s of cuts gets a cap of 240 s; one with 90 s gets 180 s.
    /// </summary>
    static float Teto => _inteira ? float.PositiveInfinity : Mathf.Max(180f, _tetoLongo);
    /// <summary>
    /// This is true in whole-match mode, or when the cap has already grown past 3:00 (a long
    /// target, or whole match used earlier).
    /// </summary>
    static bool UsouInteira => _inteira || _tetoLongo > 180.5f;

    /// <summary>O estado atual dos cortes, pra desfazer o passo.</summary>
    static Foto Fotografia(string porque)
    {
        var f = new Foto
        {
            Cortes = new List<float[]>(),
            ComCamera = new List<bool>(_comCamera),
            Camera = new List<float[]>(_camera),
            Chaves = new List<ChaveDeCamera>(),
            Sel = _sel,
            Inteira = _inteira,
            NomesVermelhos = _nomesVermelhos,
            Travar = _travar,
            CapaEscolhida = _capaEscolhida,
            TetoLongo = _tetoLongo,
            Capa = _capa,
            CapaCrua = _capaCrua,
            SemNomes = _semNomes,
            SemNomesCrua = _semNomesCrua,
            Destaque = _destaque,
            Porque = porque,
        };
        // Cut pairs are copied one by one because MudarBorda and OutroCorte edit the float[] pairs
        // in place. A snapshot that shared them would change along with later edits, and undo
        // would bring back the edited values.
        foreach (var c in _cortes) f.Cortes.Add(new[] { c[0], c[1] });
        foreach (var ck in _chaves) f.Chaves.Add(ck.Copia());
        return f;
    }

    static void Empilhar(string porque)
    {
        _pilha.Add(Fotografia(porque));
        // The stack keeps at most MAX_PILHA steps, dropping the oldest first.
        if (_pilha.Count > MAX_PILHA) _pilha.RemoveAt(0);
    }

    static void Voltar(Foto f)
    {
        _cortes.Clear();
        // The snapshot is copied again on restore, so edits made after undo never reach the Foto
        // object.
        foreach (var c in f.Cortes) _cortes.Add(new[] { c[0], c[1] });
        _comCamera.Clear(); _comCamera.AddRange(f.ComCamera);
        _camera.Clear(); _camera.AddRange(f.Camera);
        _chaves.Clear(); _chaves.AddRange(f.Chaves);
        // The selection is clamped to the restored cut count. With no cuts it becomes 0.
        _sel = Mathf.Clamp(f.Sel, 0, Mathf.Max(0, _cortes.Count - 1));
        _inteira = f.Inteira;
        _nomesVermelhos = f.NomesVermelhos;
        _travar = f.Travar;
        _capaEscolhida = f.CapaEscolhida;
        _tetoLongo = f.TetoLongo;
        // The reference is compared before it is overwritten, so the cover texture is rebuilt only
        // when a different array comes back.
        bool mudouHero = !ReferenceEquals(_capa, f.Capa);
        _capa = f.Capa;
        _capaCrua = f.CapaCrua;
        _semNomes = f.SemNomes;
        _semNomesCrua = f.SemNomesCrua;
        _destaque = f.Destaque;
        if (mudouHero) AtualizarCapaTex();
        try { Diretor.MudouPontos(); } catch { }
    }

    /// <summary>PARTIDA INTEIRA / + OUTRO CORTE / PULAR A REPETIÇÃO: um passo atrás.</summary>
    static void Desfazer()
    {
        if (_pilha.Count == 0) return;
        var f = _pilha[_pilha.Count - 1];
        _pilha.RemoveAt(_pilha.Count - 1);
        Voltar(f);
        RefazerNome();
        FocarNoCorte();
        _avisoBorda = null;
        Plugin.Registro.LogInfo("[salvar] AJUSTAR: DESFAZER (" + f.Porque + ") → "
            + DescreverCortes(_cortes) + " (" + _pilha.Count + " passo(s) ainda)");
    }

    /// <summary>
    /// Any step on the stack counts as a change, even if the values ended up the same again. So
    /// does a trimmed name that differs from the target's title.
    /// </summary>
    static bool Mudou => _pilha.Count > 0 || (_nome != null && (_nome.Texto ?? "").Trim() != _nomeDoAlvo);

    static void RefazerNome()
    {
        if (_nome == null || G == null) return;
        // The name is re-suggested only while the field still holds exactly the last suggestion.
        // Anything the user typed is left alone.
        if (_nomeSugerido == null || (_nome.Texto ?? "") != _nomeSugerido) return;
        _nomeSugerido = JanelaAutomatica.NomeDosCortes(G, _cortes, _nomesVermelhos, _editar ? null : TituloDoAberto, _inteira);
        _nome.Texto = _nomeSugerido;
    }

    /// <summary>
    /// AJUSTAR (substitui a OURIVESARIA): o mesmo editor de cortes, mas o cartão fica
    /// ABERTO enquanto você anda e mexe; só fecha com PRONTO ou X. Em cima da outra
    /// tela, o auto-replay do ENQUANTO FOR AUTOMÁTICO não recomeça por isso: a sessão
    /// do replay abortado (e livre pra recomeçar) só é destruída quando ele vai de
    /// verdade — Sessao.AoSairDoJogo. E o ESC daqui não derruba um replay aberto de fora.
    /// </summary>
    static void AbrirAjustar(Salvo alvo, List<float[]> cortes, bool editar)
    {
        var g = G;
        if (g == null || alvo == null || !Recursos.Ajustar) return;
        if (CaixaPublicar.Publicando(alvo.Id) || Salvos.EmUso(alvo.Id))
        {
            Aviso("Publicando este momento… espere terminar pra ajustar.", 4f);
            return;
        }
        FecharCartao();
        Criar();
        _alvo = alvo;
        _editar = editar;
        _alvoPublicado = !string.IsNullOrEmpty(alvo.PublicadoId);
        _cortesDoAlvo = Trecho.NormalizarCortes(cortes);
        // The cap starts at the target's length, so a target longer than 3:00 can be trimmed
        // without being forced under it.
        _tetoLongo = Trecho.DuracaoDosCortes(_cortesDoAlvo);
        _capaDoPronto = null;

        _cortes.Clear();
        foreach (var c in _cortesDoAlvo) _cortes.Add(new[] { c[0], c[1] });
        _comCamera.Clear();
        // _comCamera runs parallel to _cortes, with one flag per cut and all off.
        for (int i = 0; i < _cortes.Count; i++) _comCamera.Add(false);
        _camera.Clear();
        _chaves.Clear();
        foreach (var ck in Direcao.DosCortes(g.CameraDirigida, _cortesDoAlvo))
            if (ck != null) _chaves.Add(ck.Copia());

        _sel = 0;
        // EDITAR never starts in whole-match mode.
        _inteira = alvo.PartidaInteira && !editar;
        _nomesVermelhos = alvo.NomesVermelhos;
        _travar = editar ? g.Travado : alvo.Travado;
        _capa = null;
        _capaCrua = null;
        _semNomes = null;
        _semNomesCrua = null;
        _destaque = null;
        _capaEscolhida = false;
        AtualizarCapaTex();
        _pilha.Clear();
        _nomeDoAlvo = (alvo.Titulo ?? "").Trim();
        _nome.Texto = _nomeDoAlvo;
        var sug = JanelaAutomatica.NomeDosCortes(g, _cortes, _nomesVermelhos, editar ? null : TituloDoAberto, _inteira);
        // A suggestion is tracked only when the target's title equals it. A custom title is then
        // never replaced by RefazerNome.
        _nomeSugerido = sug == _nomeDoAlvo ? sug : null;
        // PADRÃO fica escondido (a faixa de cima vira overlay); MAIS… mostra e a
        // escolha é lembrada.
        _mais = _maisLembrado && !Toque.Celular;
        _avisoBorda = null;
        _campoErro = -1;
        _assistindo = false;
        _editandoCapa = false;
        E = Etapa.Ajustar;
        if (Tocador.Tocando) Tocador.AlternarPlay();
        try { TelaReplay.MostrarInterface("AJUSTAR aberto"); } catch { }
        FocarNoCorte();
        // The playhead jumps to the first cut only when it is outside every cut.
        if (_cortes.Count > 0 && !Dentro(Tocador.T)) Tocador.Pular(_cortes[0][0]);
        Plugin.Registro.LogInfo("[salvar] AJUSTAR aberto" + (editar ? " (EDITAR da aba SALVOS)" : "")
            + ": \"" + alvo.Titulo + "\" " + DescreverCortes(_cortes) + (_alvoPublicado ? " · publicado (PRONTO vira SALVAR COMO OUTRO)" : ""));
    }

    static bool Dentro(float t)
    {
        // There is a 0.05 s margin on each side. A 10–20 cut accepts 9.95 to 20.05.
        foreach (var c in _cortes) if (t >= c[0] - 0.05f && t <= c[1] + 0.05f) return true;
        return false;
    }

    static void FecharAjustar(string porque)
    {
        // Sair com uma pega aberta no meio do arrasto não grava o que ficou pela
        // metade.
        CancelarArrastoDaPega("fechou");
        PararAssistir(false);
        SairEdicaoCapa(true);
        if (E == Etapa.Camera) SairDoEditorDeCamera("fechou");
        if (E == Etapa.Gravando) CancelarGravacao("fechou");
        E = Etapa.Nada;
        if (_nome != null && ReferenceEquals(Teclado.Foco, _nome)) Teclado.Foco = null;
        if (_campoIni != null && ReferenceEquals(Teclado.Foco, _campoIni)) Teclado.Foco = null;
        if (_campoFim != null && ReferenceEquals(Teclado.Foco, _campoFim)) Teclado.Foco = null;
        // The MAIS choice is remembered for the next time the editor opens.
        _maisLembrado = _mais;
        try { Diretor.DefinirPrevia(null, "ajustar fechou"); Diretor.Suspender(false, "ajustar fechou"); } catch { }
        Plugin.Registro.LogInfo("[salvar] AJUSTAR fechado (" + porque + ")");
    }

    /// <summary>O jogo fechou o replay com o AJUSTAR aberto: fecha sem gravar, limpo.</summary>
    public static void Fechar()
    {
        if (E == Etapa.Nada) return;
        if (E == Etapa.Gravando)
        {
            // Saiu só do replay com a GRAVAÇÃO ACESA: aborta limpo, não só o cartão.
            CancelarGravacao("fechado por fora");
        }
        if (E == Etapa.Camera) SairDoEditorDeCamera("fechado por fora");
        // This must run before Pronto. Pronto returns at once while _capaAutoQuadros > 0, and then
        // nothing would be written.
        PararCapaDoAjustar("fechado por fora");
        // podeEsperarCapa false means no new automatic cover is started. A failed swap also falls
        // through to SalvarComoOutro, so edits are not lost when the game closes the replay. A
        // non-strict name never aborts.
        Pronto("fechado por fora", nomeEstrito: false, podeEsperarCapa: false);
        // Pronto can return without closing, for example when GravarSalvo throws, so the editor is
        // closed here regardless.
        if (E != Etapa.Nada) FecharAjustar("fechado por fora");
    }

    /// <summary>
    /// A capa automática é encomendada fora do pronto (ela bloqueia os cliques
    /// enquanto mede). Se o replay se desfaz antes de ela acabar, ela é interrompida
    /// e o que ela mexeu é restaurado: grava com a capa de antes.
    /// </summary>
    static void PararCapaDoAjustar(string porque)
    {
        // Nothing is running, or the cover was already saved: there is nothing to undo.
        if (_capaAutoQuadros <= 0 || _capaAutoSalva) return;
        _capaAutoQuadros = 0;
        _capaDoPronto = null;
        RestaurarDaCapaAutomatica("interrompida (" + porque + ")");
        Plugin.Registro.LogInfo("[salvar] " + porque + " no meio da capa automática do AJUSTAR: grava com a capa de antes");
    }

    /// <summary>
    /// O "começa/termina no começo/fim da partida" do que está sendo ajustado (lido do
    /// manifesto ou do vídeo já pronto). Null = sem vídeo pra ler: deixa como está.
    /// </summary>
    static bool? ComecaDoAlvo()
    {
        var a = _alvo;
        // With no target the answer is false, not unknown. A value in the manifest wins over
        // reading the video.
        if (a == null) return false;
        if (a.ComecaNoComecoDaPartida != null) return a.ComecaNoComecoDaPartida;
        try
        {
            if (GravadorDeVideo.ClipeComecaNoComecoDaPartida(a)) return true;
        }
        catch { }
        // Null means the start could not be determined, and callers then leave that choice as it
        // was.
        return null;
    }

    /// <summary>
    /// O nome do PRONTO: se ficou com menos de 3 letras, escreve um nome igual ao
    /// que a JANELA AUTOMÁTICA daria (ou o nome de antes, se tinha 3 letras) e segue.
    /// Estrito, só avisa e não grava.
    /// </summary>
    static string NomeDoPronto(bool estrito)
    {
        var n = (_nome.Texto ?? "").Trim();
        if (n.Length >= 3) return n;
        if (estrito)
        {
            AvisoBorda("O nome precisa de pelo menos 3 letras.", 6f);
            return null;
        }
        string sugerido = _nomeDoAlvo != null && _nomeDoAlvo.Trim().Length >= 3
            ? _nomeDoAlvo.Trim()
            : JanelaAutomatica.NomeDosCortes(G, _cortes, _nomesVermelhos, _editar ? null : TituloDoAberto, _inteira);
        Plugin.Registro.LogInfo("[salvar] PRONTO sem nome de 3 letras (\"" + n + "\"): ficou \"" + sugerido + "\"");
        if (_nome != null) _nome.Texto = sugerido;
        return sugerido;
    }

    static void Pronto(string porque, bool nomeEstrito, bool podeEsperarCapa)
    {
        // PRONTO acts only in the AJUSTAR stage and never while the automatic cover is measuring.
        if (E != Etapa.Ajustar || _capaAutoQuadros > 0) return;
        // PRONTO no meio do arrasto da borda não pode trazer as arestas pela
        // metade.
        CancelarArrastoDaPega("PRONTO");
        PararAssistir(false);
        SairEdicaoCapa(true);
        ConfirmarCamposAbertos();
        if (!Mudou) { FecharAjustar(porque + ", sem mudança"); return; }

        // A published save is never replaced in place. Its edits always become a new save.
        if (_alvoPublicado)
        {
            SalvarComoOutro(porque + " (publicado)", nomeEstrito);
            return;
        }

        var g = G;
        string nome = NomeDoPronto(nomeEstrito);
        if (nome == null) return;
        var cortes = Trecho.NormalizarCortes(_cortes);
        if (cortes.Count == 0) { FecharAjustar(porque + ", sem cortes"); return; }

        // Outro salvo com os MESMOS cortes: desloca pra ele em vez de gravar cópia.
        var existente = Salvos.Achar(OrigemId, cortes);
        // MesmaPasta excludes the target itself. Only an identical set of cuts in a different
        // folder redirects to that save.
        if (existente != null && !MesmaPasta(existente, _alvo))
        {
            FecharAjustar(porque + ": os cortes já eram de outro salvo");
            Lembrar(existente, cortes, false);
            MostrarCartao(new Cartao
            {
                Titulo = Ok + " JÁ ESTAVA SALVO  \"" + Textos.Limpo(existente.Titulo, 48) + "\"",
                Linha2 = LinhaDoCorte(cortes) + " · o de antes ficou como estava",
                Ajustar = Recursos.Ajustar,
                Publicar = PodePublicar(existente),
                Salvo = existente,
                Cortes = cortes,
                Faixa = cortes,
            }, 12f);
            return;
        }

        // Os cortes mudaram e você ainda não escolheu uma capa: a automática é
        // medida e aplicada ANTES de trocar o salvo, pra que a versão nova de cara
        // saia com foto.
        if (!_capaEscolhida && podeEsperarCapa && _capaDoPronto == null && !Cobre(cortes, _cortesDoAlvo))
        {
            _capaDoPronto = porque;
            Plugin.Registro.LogInfo("[salvar] PRONTO (" + porque + "): os cortes mudaram — capa AUTOMÁTICA nova antes de gravar");
            ComecarCapaAutomatica(cortes, salvar: false);
            // Return only if measuring actually started. Otherwise saving continues without a new
            // cover.
            if (_capaAutoQuadros > 0) return;
        }
        _capaDoPronto = null;

        // Capa herdada: a do arquivo que o TROCAR joga fora, e a SEM NOMES dele.
        // Se você trocou a capa agora, vale a nova.
        byte[] capa = _capa;
        byte[] semNomes = _semNomes;
        // The cover and the no-names cover are inherited from the target's files unless a new one
        // was chosen. A failed read leaves null.
        if (!_capaEscolhida)
        {
            try { if (System.IO.File.Exists(_alvo.ArquivoCapa)) capa = System.IO.File.ReadAllBytes(_alvo.ArquivoCapa); }
            catch { capa = null; }
            try
            {
                string motivo;
                semNomes = Comunidade.LerCapaSemNomes(_alvo, out motivo);
            }
            catch { semNomes = null; }
        }

        // Troca o salvo no lugar (salvos.Substituir: o de antes vai pros substituídos).
        float durLongo = Trecho.DuracaoDosCortes(_cortesDoAlvo);
        string antigoPasta = null;
        string erroTroca = null;
        try { antigoPasta = Salvos.Substituir(_alvo); }
        catch (Exception ex) { erroTroca = ex.GetType().Name + " " + ex.Message; }
        // null com erro = a troca nem mexeu nos arquivos. Mas null SEM erro também
        // pode ser um arquivo dele preso: se a pasta ainda existe, não trocou.
        if (antigoPasta == null && erroTroca == null && System.IO.Directory.Exists(_alvo.Pasta))
            erroTroca = Salvos.EmUso(_alvo.Id) ? "está subindo pra Comunidade" : "o Substituir recusou";
        if (erroTroca != null)
        {
            Plugin.Registro.LogWarning("[salvar] PRONTO (" + porque + "): não troquei \""
                + _alvo.Titulo + "\" (" + erroTroca + ")");
            // From an interactive PRONTO the user is asked to retry. Without that option, the
            // edits go to a new save instead.
            if (podeEsperarCapa)
            {
                AvisoBorda(Salvos.EmUso(_alvo.Id)
                    ? "Publicando este momento… espere terminar e aperte PRONTO de novo."
                    : "Não consegui trocar o salvo agora: outro programa está usando o arquivo. Aperte PRONTO de novo.", 6f);
                return;
            }
            SalvarComoOutro(porque + " (não deu pra trocar)", false);
            return;
        }

        Salvo novo;
        bool eraEditar;
        List<float[]> cortesAntes;
        try
        {
            var cam = _camera;
            bool temCam = cam.Count > 0 && _comCamera.Contains(true);
            bool? inicio = JanelaAutomatica.ComecaNoComeco(!g.EhTrecho && g.Cortes.Count == 0, UsouInteira, Origem, cortes, _cortesDoAlvo, ComecaDoAlvo());
            novo = GravarSalvo(g, cortes, _chaves, temCam ? cam : null, nome, _nomesVermelhos,
                // EDITAR de partida inteira cujo trecho continua inteiro continua inteiro.
                _inteira || (_editar && _alvo.PartidaInteira && Cobre(cortes, _cortesDoAlvo)),
                capa, semNomes, _travar,
                comecaNoComeco: inicio);
            Salvos.Herdar(novo, _alvo, mesmoLugarNaLista: true);
        }
        catch (Exception ex)
        {
            // O de antes não pode sumir: se a nova gravação falhou, ele volta pro lugar.
            try { if (antigoPasta != null) Salvos.Restaurar(antigoPasta); }
            catch (Exception exr)
            {
                Plugin.Registro.LogWarning("[salvar] PRONTO: não trouxe o de antes de volta (" + exr.Message + ") — ele está em salvos\\.substituidos\\" + antigoPasta);
            }
            Plugin.Registro.LogWarning("[salvar] PRONTO: " + ex.Message + "\n" + ex.StackTrace);
            AvisoBorda("Não consegui salvar: " + ex.Message, 6f);
            return;
        }
        // These values are read before FecharAjustar runs.
        eraEditar = _editar;
        cortesAntes = _cortesDoAlvo;
        FecharAjustar(porque);
        if (eraEditar)
        {
            Palco.Editando = novo;
            _abrirEditarDe = novo;
            // O replay aberto É o salvo: cortes, escolhas de câmera, nome, travar.
            SincronizarReplayAberto(g, novo, cortes);
        }
        Lembrar(novo, cortes, editar: eraEditar);
        Plugin.Registro.LogInfo("[salvar] PRONTO: \"" + novo.Titulo + "\" " + DescreverCortes(cortes)
            + " (" + Gravacao.Relogio(durLongo) + " → " + Gravacao.Relogio(novo.Duracao) + ") — o de antes foi pros substituídos (" + antigoPasta + ")");
        MostrarCartao(new Cartao
        {
            Titulo = Ok + (eraEditar ? " TROCADO  \"" : " AJUSTADO  \"") + Textos.Limpo(novo.Titulo, 44) + "\"",
            Linha2 = Gravacao.Relogio(durLongo) + " " + Seta + " " + Gravacao.Relogio(novo.Duracao)
                + (eraEditar ? "" : " · de " + Rel(cortes[0][0]) + " a " + Rel(cortes[cortes.Count - 1][1])),
            Linha3 = antigoPasta != null ? "O de antes ficou guardado por 7 dias." : null,
            Ajustar = Recursos.Ajustar,
            VoltarAntes = antigoPasta != null,
            Antes = antigoPasta,
            CortesAntes = cortesAntes,
            Salvo = novo,
            Cortes = cortes,
            Faixa = cortes,
        }, 12f);
    }

    static bool MesmaPasta(Salvo a, Salvo b)
    {
        // Full paths are compared without regard to case. A path that cannot be resolved counts as
        // different.
        try { return a != null && b != null && string.Equals(Path.GetFullPath(a.Pasta), Path.GetFullPath(b.Pasta), StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    static bool Cobre(List<float[]> novos, List<float[]> antigos)
    {
        if (novos.Count != antigos.Count) return false;
        for (int i = 0; i < novos.Count; i++)
            if (Mathf.Abs(novos[i][0] - antigos[i][0]) > 0.15f || Mathf.Abs(novos[i][1] - antigos[i][1]) > 0.15f) return false;
        return true;
    }

    static void SalvarComoOutro(string porque, bool nomeEstrito = true)
    {
        var g = G;
        ConfirmarCamposAbertos();
        string nome = NomeDoPronto(nomeEstrito);
        if (nome == null) return;
        var cortes = Trecho.NormalizarCortes(_cortes);
        if (cortes.Count == 0) return;

        var existente = Salvos.Achar(OrigemId, cortes);
        // Here any match counts, the target included, so saving unchanged cuts as another points
        // back at the existing save.
        if (existente != null)
        {
            FecharAjustar(porque + ": já existia");
            Lembrar(existente, cortes, editar: Palco.Editando != null && MesmaPasta(Palco.Editando, existente));
            MostrarCartao(new Cartao
            {
                Titulo = Ok + " JÁ ESTAVA SALVO  \"" + Textos.Limpo(existente.Titulo, 48) + "\"",
                Linha2 = LinhaDoCorte(cortes),
                Ajustar = Recursos.Ajustar,
                Publicar = PodePublicar(existente),
                Salvo = existente,
                Cortes = cortes,
                Faixa = cortes,
            }, 12f);
            return;
        }

        // Capa herdada do salvo que foi reeditado, e a SEM NOMES dele junto.
        byte[] capa = _capa;
        byte[] semNomes = _semNomes;
        if (!_capaEscolhida)
        {
            try { if (System.IO.File.Exists(_alvo.ArquivoCapa)) capa = System.IO.File.ReadAllBytes(_alvo.ArquivoCapa); }
            catch { capa = null; }
            try
            {
                string motivo;
                semNomes = Comunidade.LerCapaSemNomes(_alvo, out motivo);
            }
            catch { semNomes = null; }
        }
        Salvo novo;
        try
        {
            var cam = _camera;
            bool temCam = cam.Count > 0 && _comCamera.Contains(true);
            bool? inicio = JanelaAutomatica.ComecaNoComeco(!g.EhTrecho && g.Cortes.Count == 0, UsouInteira, Origem, cortes, _cortesDoAlvo, ComecaDoAlvo());
            novo = GravarSalvo(g, cortes, _chaves, temCam ? cam : null,
                Salvos.NomeUnico(nome, Salvos.Listar()), _nomesVermelhos, _inteira, capa, semNomes, _travar,
                comecaNoComeco: inicio);
            Salvos.Herdar(novo, _alvo, mesmoLugarNaLista: false);
        }
        catch (Exception ex)
        {
            AvisoBorda("Não consegui salvar: " + ex.Message, 6f);
            return;
        }

        FecharAjustar(porque);
        Lembrar(novo, cortes, editar: false);
        Plugin.Registro.LogInfo("[salvar] SALVAR COMO OUTRO: \"" + novo.Titulo + "\" " + DescreverCortes(cortes)
            + " — \"" + _alvo.Titulo + "\" ficou como estava");
        MostrarCartao(new Cartao
        {
            Titulo = Ok + " SALVO COMO OUTRO  \"" + Textos.Limpo(novo.Titulo, 44) + "\"",
            Linha2 = LinhaDoCorte(cortes),
            Linha3 = "\"" + Textos.Limpo(_alvo.Titulo, 40) + "\" ficou como estava.",
            Ajustar = Recursos.Ajustar,
            Publicar = PodePublicar(novo),
            Desfazer = true,
            Salvo = novo,
            Cortes = cortes,
            Faixa = cortes,
        }, 12f);
    }

    /// <summary>
    /// O PRONTO do EDITAR regravou o salvo. O replay aberto passa a seguir o que o
    /// salvo carrega: as escolhas de câmera (Direcao.SincronizarComOSalvo, com os
    /// cortes iguais ou não), a visão travada e a faixa AUTOR.
    /// </summary>
    static void SincronizarReplayAberto(Gravacao g, Salvo salvo, List<float[]> cortes)
    {
        try
        {
            if (g == null || salvo == null) return;
            // Cuts count as equal only for a clip replay whose normalized cuts match within
            // Cobre's tolerance.
            bool igual = g.EhTrecho && g.Cortes.Count > 0 && Cobre(cortes, Trecho.NormalizarCortes(g.Cortes));
            string de = Direcao.SincronizarComOSalvo(g, _ultimoGravado.Key,
                _ultimoGravado.Value.Key != null ? Trecho.CameraDosCortes(_ultimoGravado.Value.Key, cortes) : null,
                _ultimoGravado.Value.Value, igual);
            g.Travado = salvo.Travado;
            // Se o replay ficou sem nenhuma câmera, a faixa AUTOR não pode exibir dado obsoleto.
            if (Olhos.CameraDoAutor && g.Camera.Count == 0 && g.CameraDirigida.Count == 0)
                Olhos.CameraDoAutor = false;
            Diretor.MudouPontos();
            Plugin.Registro.LogInfo("[diretor] replay aberto sincronizado com o salvo (EDITAR): " + de + ", visão travada no arquivo " + (salvo.Travado ? "SIM" : "NÃO"));
        }
        catch (Exception ex) { Plugin.Avisar("[diretor] sincronizar o replay aberto com o salvo: " + ex.Message); }
    }

    // ----------------------------------------------------------------------
    //  Reta COMEÇA/TERMINA: os gestos comuns na borda, via BordasDoCorte (a mesma
    //  regra do cabo: ninguém cruza, menos de meio segundo não vira corte nenhum)
    //  e via AlcasDoCorte apontado no tempo da borda do JOGO pra dentro.
    //  BordasDoCorte.Definir e o TempoDigitado são o contrato da Calibragem.
    // ----------------------------------------------------------------------

    static void AvisoBorda(string t, float s = 6f)
    {
        _avisoBorda = t;
        _avisoBordaAte = Time.unscaledTime + s;
    }

    static void MudarBorda(bool entrada, float t, string como)
    {
        var g = G;
        if (g == null || _sel < 0 || _sel >= _cortes.Count) return;
        var atual = _cortes[_sel];
        float a0 = atual[0], b0 = atual[1];
        // The snapshot is taken before Definir edits the pair. It is pushed only when an edge
        // moved or an error was reported.
        var foto = Fotografia((entrada ? "COMEÇA " : "TERMINA ") + como);
        string erro = BordasDoCorte.Definir(_cortes, _sel, entrada, t,
            g.T, Origem, Teto, RelD);
        // An edge that did not move (under 0.0005 s) and raised no error adds no undo step.
        if (Mathf.Abs(atual[0] - a0) < 0.0005f && Mathf.Abs(atual[1] - b0) < 0.0005f && erro == null) return;
        _pilha.Add(foto);
        if (_pilha.Count > MAX_PILHA) _pilha.RemoveAt(0);
        // Whole-match mode is left only when an edge actually moved, not when there was only an
        // error.
        if (_inteira && (Mathf.Abs(atual[0] - a0) > 0.0005f || Mathf.Abs(atual[1] - b0) > 0.0005f)) SairDaInteira();
        if (erro != null) AvisoBorda(erro, 6f);
        RefazerNome();
        Plugin.Registro.LogInfo("[salvar] AJUSTAR: " + (entrada ? "COMEÇA" : "TERMINA") + " " + como + ": "
            + RelD(a0) + "–" + RelD(b0) + " → " + RelD(atual[0]) + "–" + RelD(atual[1])
            + (erro != null ? " (" + erro + ")" : "")
            + " · total " + Gravacao.Relogio(Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(_cortes))));
    }

    static void Aqui(bool entrada)
    {
        var g = G;
        if (g == null) return;
        // "ANDE pra escolher": o ponto é onde o quadro parou.
        MudarBorda(entrada, AlcasDoCorte.NoQuadro(g.T, Tocador.T, 0), "AQUI");
    }

    /// <summary>
    /// O tempo escrito no campo. Lido: aplica. Indecifrável: avisa, deixa o texto,
    /// não mexe na borda.
    /// </summary>
    static void ConfirmarCampo(bool entrada, string texto)
    {
        float t;
        if (!TempoDigitado.Ler(texto, out t))
        {
            // _campoErro is 0 for the start field, 1 for the end field and -1 for neither.
            _campoErro = entrada ? 0 : 1;
            AvisoBorda("Não entendi o tempo. Use minutos:segundos, ex.: 2:10", 6f);
            return;
        }
        _campoErro = -1;
        var g = G;
        if (g == null) return;
        float lim = TextosDoSalvar.DoClipe(Origem, t);
        MudarBorda(entrada, AlcasDoCorte.NoQuadro(g.T, lim, 0), "digitado \"" + texto.Trim() + "\"");
    }

    /// <summary>O texto do campo COMEÇA (entrada) ou TERMINA: a borda do corte escolhido.</summary>
    static string ValorDoCampo(bool entrada) => _sel >= 0 && _sel < _cortes.Count ? RelD(_cortes[_sel][entrada ? 0 : 1]) : "";

    /// <summary>Campo ainda com foco: confirma sem fechar o cartão (o Enter segue valendo).</summary>
    static void ConfirmarCamposAbertos()
    {
        if (_campoIni != null && ReferenceEquals(Teclado.Foco, _campoIni))
        {
            Teclado.Foco = null;
            ConfirmarCampo(true, _campoIni.Texto);
            // Clearing the flag keeps TratarUmCampo from seeing a focus loss on the next frame and
            // confirming the same text again.
            _focoIni = false;
        }
        if (_campoFim != null && ReferenceEquals(Teclado.Foco, _campoFim))
        {
            Teclado.Foco = null;
            ConfirmarCampo(false, _campoFim.Texto);
            _focoFim = false;
        }
    }

    /// <summary>
    /// O CampoTexto não tem evento de confirmar: vigia o foco. Ao clicar num campo,
    /// ele mostra o valor atual; ao sair do foco, o que foi escrito vira corte (ou
    /// não: aviso de erro). Esc durante a edição mantém o estado de antes: o que
    /// recua é só o que ainda estava EM DIGITAÇÃO.
    /// </summary>
    static void TratarCamposDeTempo(bool escAgora)
    {
        TratarUmCampo(_campoIni, true, ref _focoIni, escAgora);
        TratarUmCampo(_campoFim, false, ref _focoFim, escAgora);
    }

    static void TratarUmCampo(CampoTexto c, bool entrada, ref bool focoAntes, bool escAgora)
    {
        if (c == null) return;
        // The previous focus state is captured before Tratar, which can move focus or clear the
        // ref flag.
        bool focoPre = focoAntes;
        c.Tratar(); // Foco, Enter/TAB/ESC
        bool agora = ReferenceEquals(Teclado.Foco, c);
        if (agora && !focoPre)
        {
            c.Texto = ValorDoCampo(entrada);
            if (_campoErro == (entrada ? 0 : 1)) _campoErro = -1;
        }
        else if (!agora && focoPre && focoAntes)
        {
            if (escAgora) c.Texto = ValorDoCampo(entrada);
            else ConfirmarCampo(entrada, c.Texto);
        }
        focoAntes = agora;
        // An unfocused field is always rewritten from the cut, so a rejected or stale text never
        // stays on screen.
        if (!agora) c.Texto = ValorDoCampo(entrada); // texto sempre bate com o corte
    }

    /// <summary>Confirmar o campo tira o foco dele e aplica o que foi escrito.</summary>
    static void AoConfirmarCampo(bool entrada)
    {
        var c = entrada ? _campoIni : _campoFim;
        if (c == null) return;
        if (ReferenceEquals(Teclado.Foco, c)) Teclado.Foco = null;
        if (entrada) _focoIni = false; else _focoFim = false;
        ConfirmarCampo(entrada, c.Texto);
    }

    /// <summary>Os cortes viram a partida inteira; o passo anterior fica na pilha pra desfazer.</summary>
    static void PartidaInteira()
    {
        var g = G;
        // This does nothing for a clip replay or when whole-match mode is already on.
        if (g == null || _inteira || g.EhTrecho) return;
        Empilhar("PARTIDA INTEIRA");
        _cortes.Clear();
        _comCamera.Clear();
        foreach (var c in Origem) { _cortes.Add(new[] { c[0], c[1] }); _comCamera.Add(false); }
        _sel = 0;
        _inteira = true;
        // The cap is raised to the whole match, and SairDaInteira does the same, so leaving
        // whole-match mode keeps a cap that fits every cut.
        _tetoLongo = Mathf.Max(_tetoLongo, Trecho.DuracaoDosCortes(_cortes));
        RefazerNome();
        FocarNoCorte();
        Plugin.Registro.LogInfo("[salvar] AJUSTAR: PARTIDA INTEIRA (" + Gravacao.Relogio(Trecho.DuracaoDosCortes(_cortes)) + ", sem o teto de 3:00)");
    }

    static void SairDaInteira()
    {
        _inteira = false;
        _tetoLongo = Mathf.Max(_tetoLongo, Trecho.DuracaoDosCortes(Origem));
    }

    /// <summary>
    /// + OUTRO CORTE: mais um corte onde a agulha está. Recusa o que estouraria o
    /// teto de cortes por replay.
    /// </summary>
    static void OutroCorte()
    {
        var g = G;
        if (g == null || _inteira) return;
        // At most 8 cuts are allowed per save.
        if (_cortes.Count >= 8)
        {
            AvisoBorda("Chegou em " + 8 + " cortes — tire algum.", 6f);
            return;
        }
        var mem = _hist.Copia();
        var cam = CameraAgora();
        // A janela automática do que está na agulha tem que trazer outro trecho
        // que os já gravados; senão, monta um em volta da agulha.
        var cortes = JanelaAutomatica.Escolher(g, Tocador.T, mem, cam, _nomesVermelhos, null).Cortes;
        // When there is no suggestion, or it overlaps an existing cut, a window from 10 s before
        // to 5 s after the playhead is built instead.
        if (cortes.Count == 0 || Bate(cortes))
            cortes = JanelaAutomatica.Montar(g, Origem, Tocador.T - 10f, Tocador.T + 5f, Tocador.T);
        if (cortes.Count == 0) { AvisoBorda("Não cabe um corte aqui — ande pela partida.", 6f); return; }
        var mid = JanelaAutomatica.PedacoDaAgulha(cortes, Tocador.T);
        Empilhar("+ OUTRO CORTE");
        _cortes.Add(new[] { mid[0], mid[1] });
        _comCamera.Add(false);
        _sel = _cortes.Count - 1;
        // Teto: o OUTRO CORTE não pode empurrar a soma de cortes além do teto.
        // Se o corte novo passa do limite, ele é encurtado pelo COMEÇA (o fim
        // continua onde estava): falha não, corte mais curto.
        if (Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(_cortes)) > Teto + 0.0005f)
        {
            float soOutros = Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(_cortes.GetRange(0, _cortes.Count - 1)));
            var c = _cortes[_sel];
            // If the other cuts leave less than 0.5 s below the cap, no valid new cut exists.
            // Desfazer pops the "+ OUTRO CORTE" step that was just pushed.
            if (soOutros + 0.5f > Teto + 0.0005f)
            {
                Desfazer();
                AvisoBorda("Já são " + TextosDoSalvar.Relogio(Teto) + " — tire ou encurte um corte antes.", 6f);
                return;
            }
            // Busca binária: o maior COMEÇA que cabe (40 rodadas), e o quadro-passo
            // (AlcasDoCorte) alinha o COMEÇA num quadro.
            float lo = c[1] - 0.5f, hi = c[0];
            for (int i = 0; i < 40; i++)
            {
                float mid2 = (lo + hi) / 2f;
                var teste = new List<float[]>(_cortes.GetRange(0, _cortes.Count - 1));
                teste.Add(new[] { mid2, c[1] });
                if (Trecho.DuracaoDosCortes(Trecho.NormalizarCortes(teste)) <= Teto + 0.0005f) lo = mid2;
                else hi = mid2;
            }
            float novoIni = AlcasDoCorte.NoQuadro(g.T, lo, 1);
            // If snapping to a frame would leave the cut shorter than 0.5 s, the unsnapped lo is
            // kept instead.
            c[0] = novoIni > c[1] - 0.5f + 0.0005f ? lo : novoIni;
            Plugin.Registro.LogInfo("[salvar] + OUTRO CORTE: o teto de " + TextosDoSalvar.Relogio(Teto)
                + " puxou o COMEÇA do corte novo pra " + RelD(c[0]));
        }
        RefazerNome();
        FocarNoCorte();
        AvisoBorda("Corte " + _cortes.Count + " criado: " + Rel(_cortes[_sel][0]) + " a " + Rel(_cortes[_sel][1])
            + ". Ande até outro ponto e aperte de novo pra mais um.", 7f);
        Plugin.Registro.LogInfo("[salvar] AJUSTAR: + OUTRO CORTE → " + DescreverCortes(_cortes));
    }

    static bool Bate(List<float[]> novos)
    {
        foreach (var n in novos)
            foreach (var c in _cortes)
                if (n[0] < c[1] - 0.05f && n[1] > c[0] + 0.05f) return true;
        return false;
    }
}
