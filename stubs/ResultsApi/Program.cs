// Substituto (stand-in) do serviço de resultados das loterias (o portal de loterias que os
// atualizadores de 007 consultam), que não se alcança daqui. Serve os concursos de um arquivo JSON de
// dados, no formato do serviço: {"<nome>": [ {"numero":..., "dataApuracao":"dd/MM/yyyy", ...}, ... ]}.
// GET /<nome>/ devolve o concurso de maior "numero"; GET /<nome>/<n> devolve o concurso n, ou 404
// quando ele não existe (ainda). O arquivo é relido a cada pedido: concursos acrescentados valem já.
// Iniciar só em loopback: dotnet run --project stubs/ResultsApi -- --urls http://127.0.0.1:5100 --DataFile draws.json
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var dataFile = Path.GetFullPath(app.Configuration["DataFile"] is { Length: > 0 } df ? df : "draws.json");
Console.WriteLine($"Substituto do servico de resultados: concursos de {dataFile}.");

// Concursos de uma loteria no arquivo (vazio quando o nome não existe).
List<JsonNode> Draws(string name)
{
    var data = JsonNode.Parse(File.ReadAllText(dataFile)) as JsonObject;
    return data?[name] is JsonArray draws ? draws.Where(d => d?["numero"] != null).Select(d => d!).ToList() : [];
}

IResult Reply(JsonNode? draw) =>
    draw == null ? Results.NotFound() : Results.Text(draw.ToJsonString(), "application/json");

app.MapGet("/{name}", (string name) => Reply(Draws(name).MaxBy(d => (int)d["numero"]!)));
app.MapGet("/{name}/{numero:int}", (string name, int numero) => Reply(Draws(name).FirstOrDefault(d => (int)d["numero"]! == numero)));

app.Run();
