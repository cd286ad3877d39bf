namespace PrivoRix;

/// <summary>Uma confirmação que o app fez.</summary>
public sealed record SentItem(string Label, string Codes);

/// <summary>Uma linha dos servidores vivos.</summary>
public sealed record LiveRow(string GuildId, string ServerName, bool Live)
{
    public string Status => Live ? "Conectado" : "Aguardando";
}
/// <summary>Um item com a marca de concluído.</summary>
public sealed partial class PartItem(string label) : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public string Label { get; } = label;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    public partial bool Done { get; set; }
}
