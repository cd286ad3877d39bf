using System.Text.Json.Serialization;

namespace PrivoRix.Admin;

// ---- JSON convertido dos modelos ---------------------------------

/// <summary>
/// Preset de política. `Id` vem do objeto (em vez de só da chave do mapa) pra que, ao chegar como item
/// de uma lista neste tipo, ele continue se identificando.
/// </summary>
public sealed record PresetInfo(string Id, string Name, string Text, IReadOnlyList<string> Items)
{
    /// <summary>
    /// Os presets de política, do mais leve ao mais rígido, com o texto que qualquer UI mostra ao
    /// escolher um deles.
    /// </summary>
    public static readonly IReadOnlyList<PresetInfo> All =
    [
        new PresetInfo(
            "casual",
            "Leve",
            "Para comunidades abertas: só barra robôs.",
            ["Desafio anti-robô", "Sem checagem de navegador ou conexão"]),
        new PresetInfo(
            "balanced",
            "Equilibrado",
            "O padrão. Robôs ficam de fora e o resto soma risco.",
            [
                "Desafio anti-robô",
                "Navegador de banido e VPN somam pontos",
                "Até 2 contas por navegador",
                "Invasão e tentativas repetidas somam pontos",
                "Casos duvidosos vão para a moderação",
            ]),
        new PresetInfo(
            "strict",
            "Rígido",
            "Para comunidades visadas por invasões e banidos que voltam.",
            [
                "Conta do Discord com 30+ dias",
                "Sem VPN, 1 conta por navegador",
                "Computador comprovado pelo chip, com o Zaldatec Agent",
                "Invasão e tentativas repetidas barram",
                "Casos duvidosos vão para revisão",
            ]),
    ];
}

// ---- Suporte (admin da comunidade) -------------------------------

/// <summary>
/// Resumo dos tickets (<c>GET v1/support/pending</c>): a contagem de tickets
/// aguardando resposta.
/// </summary>
public sealed record SupportPending(int Waiting);

/// <summary>
/// Um item da caixa de suporte (<c>GET support/inbox</c>): quem abriu e o último evento. <c>Online</c> e
/// <c>LastSeenAt</c> trazem a presença do membro.
/// </summary>
public sealed record SupportInboxItem(
    Guid Id,
    string Status,
    string Name,
    string? Preview,
    string Page,
    DateTimeOffset CreatedAt,
    DateTimeOffset LastMessageAt,
    /// <summary>
    /// Foto do membro do ticket. Some o nó e a faixa e o cabeçalho mostram as iniciais.
    /// </summary>
    string? AvatarUrl = null,
    /// <summary>Membro online: alimenta a bolinha de status do item da faixa.</summary>
    bool Online = false,
    /// <summary>
    /// Última atividade conhecida do membro. Some o nó e a bolinha fica cinza.
    /// </summary>
    DateTimeOffset? LastSeenAt = null,
    /// <summary>
    /// Nome do setor que conduz o ticket.
    /// </summary>
    string? SectorName = null);

/// <summary>
/// Uma mensagem da caixa (<c>support/{id}/messages</c>). <c>AvatarUrl</c> é a última foto conhecida do
/// autor: some o nó e a caixa mostra as iniciais.
/// </summary>
public sealed record SupportMessageItem(
    Guid Id,
    string Author,
    string? AuthorName,
    string Text,
    DateTimeOffset CreatedAt,
    string? AvatarUrl = null);
