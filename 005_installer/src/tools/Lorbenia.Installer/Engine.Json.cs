using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lorbenia.Installer.Infrastructure;

[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class Json : JsonSerializerContext;
