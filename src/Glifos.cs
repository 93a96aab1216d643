using System;
using System.Collections.Concurrent;
using System.Text;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using TMPro;
using UnityEngine;

namespace PribeTia;

/// <summary>
/// Troca os caracteres da mensagem do replay que a fonte usada ali não desenha.
/// </summary>
public static class Glifos {
	// Letras acentuadas do português que passam sem consulta à fonte.
	private const string LETRAS_PT = "áàâãéêíóôõúüçÁÀÂÃÉÊÍÓÔÕÚÜÇ";

	// Teto de avisos por sessão.
	private static int _anotados = 0;
	private const int MAX_ANOTADOS = 60;

	// A consulta à fonte fica isolada num método próprio.
	[System.Runtime.CompilerServices.MethodImpl(
		System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
	private static bool TemCru(TMP_FontAsset f, char c) {
		return f.HasCharacter(c, /* anotar */ true, /* procurarNoAtlas */ true);
	}

	private static bool Livre(char c) {
		return c < 128 || LETRAS_PT.IndexOf(c) >= 0;
	}

	/// <summary>
	/// O que a fonte tem: um true/false por (objeto da fonte, caractere).
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<(nint, char), bool> _tem
		= new();

	public static string ParaAFonte(string texto, TMP_FontAsset fonte) {
		// A null text comes back as "" and an empty one as is, so callers never get null.
		if (string.IsNullOrEmpty(texto)) return texto ?? "";
		// Uma fonte já destruída pode falhar ao ler o ponteiro: o texto segue como está.
		nint chave;
		try {
			if (fonte == null) return texto;
			// The cache is keyed by the native object, so two wrappers of the same font share
			// their entries.
			chave = ((Il2CppObjectBase)fonte).Pointer;   // chave do cache: o objeto C da fonte
		} catch {
			return texto;
		}
		// The builder is made only at the first replacement; with none, the original string is
		// returned untouched.
		StringBuilder? sb = null;
		for (int i = 0; i < texto.Length; i++) {
			char c = texto[i];
			string? reserva = null;
			if (!Livre(c)) {
				if (char.IsHighSurrogate(c)
				    && i + 1 < texto.Length && char.IsLowSurrogate(texto[i + 1])) {
					// Um par de surrogates é um caractere, não dois: passa inteiro.
					if (sb != null) sb.Append(c).Append(texto[i + 1]);
					// This skips the low half, so surrogate pairs are never checked against the
					// font.
					i++;
					continue;
				}
				// ASCII and the Portuguese letters never reach the font query, so they are never
				// replaced.
				if (!Tem(fonte, chave, c)) reserva = Reserva(c);
			}
			if (reserva == null) {
				sb?.Append(c);
				continue;
			}
			if (sb == null) {
				sb = new StringBuilder(texto.Length + 8);
				// The prefix before this point had no replacements, so it is copied as is.
				sb.Append(texto, 0, i);
			}
			// a reserva vai dentro do noparse para não virar marcação.
			if (reserva.IndexOf('<') >= 0) sb.Append("<noparse>").Append(reserva).Append("</noparse>");
			else sb.Append(reserva);
		}
		return sb?.ToString() ?? texto;
	}

	private static bool Tem(TMP_FontAsset fonte, nint chave, char c) {
		if (_tem.TryGetValue((chave, c), out bool tem)) return tem;
		string fonteNome = "?";
		try { fonteNome = fonte.name; } catch { }
		try {
			tem = TemCru(fonte, c);
		} catch (Exception e) {
			// A consulta falhou: vale então só a tabela de reservas.
			tem = !RESERVA.ContainsKey(c);
			Anotar($"[replay] glifos: HasCharacter falhou ({e.GetType().Name}) na fonte {fonteNome}"
			       + $" — U+{(int)c:X4}" + (tem ? " fica como está" : " vira a reserva"));
		}
		// Failed queries are cached too, so each (font, character) pair is looked up and logged
		// only once.
		_tem[(chave, c)] = tem;
		if (!tem) Anotar($"[replay] glifos: U+{(int)c:X4} falta na fonte {fonteNome} → \"{Reserva(c) ?? "(sem reserva)"}\"");
		return tem;
	}

	/// <summary>
	/// O substituto de um caractere que a fonte não tem: primeiro a tabela,
	/// depois a forma decomposta da letra, por fim nada para marcas e
	/// caracteres de formatação.
	/// </summary>
	private static string? Reserva(char c) {
		if (RESERVA.TryGetValue(c, out string? r)) return r;
		try {
			string m = c.ToString().Normalize(NormalizationForm.FormD);
			// Only a printable ASCII base letter is taken; for example 'ā' decomposes to 'a' plus
			// a macron and becomes "a".
			if (m.Length > 0 && m[0] < 128 && m[0] >= 32) return m[0].ToString();
		} catch { }
		try {
			var cat = char.GetUnicodeCategory(c);
			if (cat == System.Globalization.UnicodeCategory.Format
			    || cat == System.Globalization.UnicodeCategory.NonSpacingMark) return "";
		} catch { }
		return null;
	}

	private static void Anotar(string s) {
		// After 60 messages this stays silent for the rest of the process. The 60th message
		// carries the closing note.
		if (_anotados >= MAX_ANOTADOS) return;
		_anotados++;
		try { Plugin.Registro.LogInfo(s + (_anotados == MAX_ANOTADOS ? " (último aviso de glifo nesta sessão)" : "")); } catch { }
	}

	private static readonly System.Collections.Generic.Dictionary<char, string> RESERVA = new() {
		{ '—', "-" }, { '–', "-" }, { '−', "-" }, { '·', "-" }, { '•', "-" },
		{ '…', "..." },
		{ '→', "->" }, { '←', "<-" }, { '↑', "^" }, { '↓', "v" }, { '⇒', "=>" }, { '↳', "->" },
		{ '‹', "<" }, { '›', ">" }, { '«', "\"" }, { '»', "\"" },
		{ '“', "\"" }, { '”', "\"" }, { '‘', "'" }, { '’', "'" },
		{ '▶', ">" }, { '►', ">" }, { '◀', "<" }, { '◄', "<" }, { '▲', "^" }, { '▼', "v" },
		{ '✔', "ok" }, { '✓', "ok" }, { '×', "x" }, { '✕', "x" }, { '✖', "x" },
		{ '♥', "<3" }, { '♡', "<3" }, { '★', "*" }, { '☆', "*" }, { '⚠', "!" },
		{ '≥', ">=" }, { '≤', "<=" },
		{ 'º', "o" }, { 'ª', "a" }, { '°', "o" },
		{ '¹', "1" }, { '²', "2" }, { '³', "3" }, { 'µ', "u" },
		{ '\u00A0', " " }, { '❚', "|" },
	};
}
