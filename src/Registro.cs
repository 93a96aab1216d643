/*
 * Plain data records for one recorded match: players, timed events, vote tallies, screen states,
 * shield events and the outcome. Only the outcome derives a value, which side won, from its reason
 * string.
 */
using System.Collections.Generic;

namespace PribeTia;

public sealed class Pessoa {
	public int Id;
	public string Nome = "?";
	public int Cor;
	public string Chapeu = "";
	public string Pele = "";
	public string Visor = "";
	public string Pet = "";
	public string Placa = "";
	public int Nivel = 0;
	public bool Imp;
	public string Papel = "Crewmate";
}

/// <summary>
/// Morte and Caca share Kill's value, so they compare equal to Kill, and a switch on TipoAto cannot
/// list them as separate cases.
/// </summary>
public enum TipoAto { Kill, Metamorfo, ReuniaoOn, ReuniaoOff, Voto, Ejetado, Fala, Morte = Kill, Caca = Kill }

public sealed class Ato {
	public float T;
	public TipoAto Tipo;
	public float X, Y;
	public bool TemXY;
	/// <summary>
	/// A and B start at -1 rather than 0.
	/// </summary>
	public int A = -1, B = -1;
	public string? Texto;
	public bool Flag;
	public bool NaReuniao;
}

public sealed class Votacao {
	public float T;
	public bool Empate;
	public readonly List<int[]> Estados = new();
	public int Ejetado = -1;
	public string? Fonte;
	public bool Anulada;
	public bool SabeAnulacao;
}

public sealed class Tela {
	public float T;
	public string? Tipo;
	public string O = "nada";
	public int Largura, Altura;
	public int Tarefa = -1;
}

public sealed class EscudoReal {
	public float T;
	public int Anjo = -1, Vitima = -1, Matador = -1;
}

public sealed class ResultadoDaPartida {
	public float T;
	public string? Motivo;
	public bool Eu;
	public readonly List<int> Vencedores = new();
	/// <summary>
	/// Null when Motivo is null or not a listed name; "ImpostorsBySabotage" gives true,
	/// "CrewmatesByTask" false.
	/// </summary>
	public bool? ImpostoresVenceram => LadoDoMotivo(Motivo);
	public static bool? LadoDoMotivo(string? motivo) => motivo switch {
		"CrewmatesByVote" or "CrewmatesByTask" or "ImpostorDisconnect"
			or "HideAndSeek_CrewmatesByTimer" => false,
		"ImpostorsByVote" or "ImpostorsByKill" or "CrewmateDisconnect"
			or "HideAndSeek_ImpostorsByKills" or "ImpostorsBySabotage" => true,
		_ => null,
	};
}
