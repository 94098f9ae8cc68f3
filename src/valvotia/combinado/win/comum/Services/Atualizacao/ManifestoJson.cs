using System.Text.Json.Serialization;

namespace valvotia.combinado.win.comum.Services.Atualizacao;

/// <summary>Contexto de geração (AOT-friendly) para o manifesto de atualização.</summary>
[JsonSerializable(typeof(ManifestoAtualizacao))]
public partial class ManifestoJson : JsonSerializerContext;
