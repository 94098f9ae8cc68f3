/*
 * Maps the manifest's JSON fields to properties by their lowercase names.
 */
using System.Text.Json.Serialization;

namespace valvotia.combinado.win.comum.Services.Atualizacao;

/// <summary>Formato do versao.json do site de atualizações.</summary>
public class ManifestoAtualizacao
{
    [JsonPropertyName("versao")]
    public string Versao { get; set; } = "0.0.0";

    [JsonPropertyName("publicadoEmUtc")]
    public DateTime PublicadoEmUtc { get; set; }

    [JsonPropertyName("pacote")]
    public string Pacote { get; set; } = string.Empty;

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("assinatura")]
    public string Assinatura { get; set; } = string.Empty;

    [JsonPropertyName("notas")]
    public string? Notas { get; set; }
}
