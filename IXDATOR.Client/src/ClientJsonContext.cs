using System.Text.Json.Serialization;
using IXDATOR.Client.Ui.Chrome;

namespace IXDATOR.Client;

// The JSON the client writes itself: the workspace's uiState.json and the Shortcuts setting.
// Their types keep their state in public fields, so fields are included.
[JsonSourceGenerationOptions(IncludeFields = true)]
[JsonSerializable(typeof(SerializedUiState))]
[JsonSerializable(typeof(Dictionary<string, string[]>))]
internal partial class ClientJsonContext : JsonSerializerContext;
