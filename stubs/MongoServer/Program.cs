// Substituto (stand-in) de um servidor MongoDB, que não é servido nesta máquina.
// Fala o protocolo de rede do MongoDB (OP_QUERY no aperto de mão, OP_MSG no resto) até onde o
// MongoDB.Driver 2.30 o usa para as chamadas do MongoCast (004); os comandos ficam em Server.cs e a
// avaliação de filtros, ordenação, projeção e atualizações em Matcher.cs. Estado em memória.
// Iniciar só em loopback: dotnet run --project stubs/MongoServer -- --port 27017
// Conexão: mongodb://127.0.0.1:27017 (um servidor avulso, sem réplica nem autenticação).
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoServer;

var port = 27017;
for (var i = 0; i < args.Length - 1; i++)
    if (args[i] == "--port") port = int.Parse(args[i + 1]);

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
var server = new Server();
var connections = 0;
Console.WriteLine($"Substituto do MongoDB ouvindo em mongodb://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    var id = Interlocked.Increment(ref connections);
    _ = Task.Run(() => Serve(client, id));
}

// Uma conexão: lê mensagens até o cliente fechar e responde cada comando.
void Serve(TcpClient client, int connectionId)
{
    using var _ = client;
    var stream = client.GetStream();
    var requestIds = 0;
    try
    {
        while (true)
        {
            var header = ReadExactly(stream, 16);
            if (header == null) return;
            var length = BitConverter.ToInt32(header, 0);
            var requestId = BitConverter.ToInt32(header, 4);
            var opCode = BitConverter.ToInt32(header, 12);
            var body = ReadExactly(stream, length - 16) ?? throw new IOException();
            if (opCode == 2013)
            {
                // OP_MSG: flags, seção 0 (o comando) e seções 1 (sequências de documentos, ex. "documents").
                var flags = BitConverter.ToInt32(body, 0);
                var end = body.Length - ((flags & 1) != 0 ? 4 : 0);
                var pos = 4;
                BsonDocument command = null;
                var sequences = new List<(string, BsonArray)>();
                while (pos < end)
                {
                    var kind = body[pos++];
                    var size = BitConverter.ToInt32(body, pos);
                    if (kind == 0)
                    {
                        command = Read(body, pos, size);
                        pos += size;
                        continue;
                    }
                    var sectionEnd = pos + size;
                    pos += 4;
                    var name = ReadCString(body, ref pos);
                    var docs = new BsonArray();
                    while (pos < sectionEnd)
                    {
                        var docSize = BitConverter.ToInt32(body, pos);
                        docs.Add(Read(body, pos, docSize));
                        pos += docSize;
                    }
                    sequences.Add((name, docs));
                }
                foreach (var (name, docs) in sequences)
                    command![name] = docs;
                var reply = server.Run(command!, connectionId);
                if ((flags & 2) != 0) continue; // moreToCome: o cliente não espera resposta
                var bytes = reply.ToBson();
                var message = new MemoryStream();
                WriteHeader(message, 16 + 4 + 1 + bytes.Length, ++requestIds, requestId, 2013);
                message.Write(BitConverter.GetBytes(0));
                message.WriteByte(0);
                message.Write(bytes);
                stream.Write(message.ToArray());
            }
            else if (opCode == 2004)
            {
                // OP_QUERY (só o aperto de mão: isMaster/hello em admin.$cmd), respondido com OP_REPLY.
                var pos = 4;
                ReadCString(body, ref pos);
                pos += 8;
                var query = Read(body, pos, BitConverter.ToInt32(body, pos));
                if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
                var bytes = server.Run(query, connectionId).ToBson();
                var message = new MemoryStream();
                WriteHeader(message, 16 + 20 + bytes.Length, ++requestIds, requestId, 1);
                message.Write(BitConverter.GetBytes(0));
                message.Write(BitConverter.GetBytes(0L));
                message.Write(BitConverter.GetBytes(0));
                message.Write(BitConverter.GetBytes(1));
                message.Write(bytes);
                stream.Write(message.ToArray());
            }
            else
            {
                Console.WriteLine($"Mensagem com opCode {opCode} nao suportada; conexao {connectionId} fechada.");
                return;
            }
        }
    }
    catch (IOException) { }
    catch (ObjectDisposedException) { }
    finally
    {
        server.Closed(connectionId);
    }
}

static BsonDocument Read(byte[] data, int offset, int size) =>
    BsonSerializer.Deserialize<BsonDocument>(new MemoryStream(data, offset, size));

static string ReadCString(byte[] data, ref int pos)
{
    var end = Array.IndexOf(data, (byte)0, pos);
    var text = Encoding.UTF8.GetString(data, pos, end - pos);
    pos = end + 1;
    return text;
}

static void WriteHeader(Stream message, int length, int requestId, int responseTo, int opCode)
{
    message.Write(BitConverter.GetBytes(length));
    message.Write(BitConverter.GetBytes(requestId));
    message.Write(BitConverter.GetBytes(responseTo));
    message.Write(BitConverter.GetBytes(opCode));
}

static byte[] ReadExactly(Stream stream, int count)
{
    var buffer = new byte[count];
    var read = 0;
    while (read < count)
    {
        var n = stream.Read(buffer, read, count - read);
        if (n == 0) return null;
        read += n;
    }
    return buffer;
}
