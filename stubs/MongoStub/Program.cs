// A stand-in for a MongoDB server, for the calls of the Manager data services only: the driver's
// handshake and heartbeats, find with a filter and a limit, insert, replacement update and delete,
// on documents kept in memory. Filters are equality on top-level fields, where null also matches
// a missing field. It is no MongoDB server and answers nothing else.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace MongoStub
{
    public static class Program
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpMsg = 2013;

        // database.collection -> documents
        private static readonly Dictionary<string, List<BsonDocument>> collections = new Dictionary<string, List<BsonDocument>>();
        private static int requestId;

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 27017;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"MongoDB stand-in listening on 127.0.0.1:{port}");
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Serve(client));
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte[] header = ReadExactly(stream, 16);
                        if (header == null) return;
                        int length = BitConverter.ToInt32(header, 0);
                        int id = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        byte[] body = ReadExactly(stream, length - 16);
                        if (body == null) return;

                        if (opCode == OpQuery)
                        {
                            // flags, then the collection name as a cstring, skip and count, then the query
                            int offset = 4;
                            while (body[offset] != 0) offset++;
                            offset += 1 + 8;
                            BsonDocument query = ReadDocument(body, ref offset);
                            if (query.Contains("$query")) query = query["$query"].AsBsonDocument;
                            Send(stream, id, OpReply, Reply(Run(query)));
                        }
                        else if (opCode == OpMsg)
                        {
                            Send(stream, id, OpMsg, Message(Run(ReadMessage(body, length - 16))));
                        }
                        else
                        {
                            return;
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// The command of an OP_MSG: its body section, with each document sequence added to it as an
        /// array under the sequence's name.
        /// </summary>
        private static BsonDocument ReadMessage(byte[] body, int length)
        {
            int flags = BitConverter.ToInt32(body, 0);
            if ((flags & 1) != 0) length -= 4; // checksum
            int offset = 4;
            BsonDocument command = null;
            var sequences = new List<(string, BsonArray)>();
            while (offset < length)
            {
                byte kind = body[offset++];
                if (kind == 0)
                {
                    command = ReadDocument(body, ref offset);
                }
                else
                {
                    int end = offset + BitConverter.ToInt32(body, offset);
                    offset += 4;
                    int start = offset;
                    while (body[offset] != 0) offset++;
                    string name = System.Text.Encoding.UTF8.GetString(body, start, offset - start);
                    offset++;
                    var documents = new BsonArray();
                    while (offset < end) documents.Add(ReadDocument(body, ref offset));
                    sequences.Add((name, documents));
                }
            }
            foreach (var (name, documents) in sequences) command[name] = documents;
            return command;
        }

        private static BsonDocument Run(BsonDocument command)
        {
            string name = command.GetElement(0).Name;
            string database = command.GetValue("$db", "admin").AsString;
            string ns = database + "." + command[0];
            switch (name.ToLowerInvariant())
            {
                case "hello":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "helloOk", true },
                        { "ismaster", true },
                        { "isWritablePrimary", true },
                        { "maxBsonObjectSize", 16 * 1024 * 1024 },
                        { "maxMessageSizeBytes", 48000000 },
                        { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow },
                        { "minWireVersion", 0 },
                        { "maxWireVersion", 21 },
                        { "readOnly", false },
                        { "ok", 1.0 }
                    };
                case "find":
                    return Find(ns, command);
                case "insert":
                    return Insert(ns, command);
                case "update":
                    return Update(ns, command);
                case "delete":
                    return Delete(ns, command);
                default:
                    // Any other command answers ok: 1 here, whereas a MongoDB server rejects a
                    // command it does not know with an error.
                    return new BsonDocument("ok", 1.0);
            }
        }

        private static BsonDocument Find(string ns, BsonDocument command)
        {
            BsonDocument filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            // Only filter and limit are read; sort, skip and projection are ignored here, while
            // MongoDB applies them.
            int limit = command.Contains("limit") ? command["limit"].ToInt32() : 0;
            List<BsonDocument> found;
            lock (collections)
            {
                IEnumerable<BsonDocument> matches = Collection(ns).Where(d => Matches(d, filter));
                if (limit != 0) matches = matches.Take(Math.Abs(limit));
                found = matches.Select(d => d.DeepClone().AsBsonDocument).ToList();
            }
            // Every match goes in firstBatch with cursor id 0, whereas MongoDB caps the first
            // batch, at 101 documents by default, and leaves a cursor open for getMore.
            return new BsonDocument
            {
                { "cursor", new BsonDocument { { "firstBatch", new BsonArray(found) }, { "id", 0L }, { "ns", ns } } },
                { "ok", 1.0 }
            };
        }

        private static BsonDocument Insert(string ns, BsonDocument command)
        {
            BsonArray documents = command["documents"].AsBsonArray;
            lock (collections)
            {
                foreach (BsonValue document in documents)
                {
                    BsonDocument stored = document.AsBsonDocument;
                    // A document whose _id is already stored is added again here, whereas MongoDB
                    // refuses it with a duplicate key error.
                    if (!stored.Contains("_id")) stored.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                    Collection(ns).Add(stored);
                }
            }
            return new BsonDocument { { "n", documents.Count }, { "ok", 1.0 } };
        }

        private static BsonDocument Update(string ns, BsonDocument command)
        {
            int matched = 0;
            lock (collections)
            {
                foreach (BsonValue update in command["updates"].AsBsonArray)
                {
                    List<BsonDocument> documents = Collection(ns);
                    // Replaces only the first match and ignores multi and upsert; u is stored as a
                    // whole document even when it holds operators such as $set, which MongoDB
                    // would apply instead.
                    int index = documents.FindIndex(d => Matches(d, update["q"].AsBsonDocument));
                    if (index < 0) continue;
                    BsonDocument replacement = update["u"].AsBsonDocument;
                    if (!replacement.Contains("_id")) replacement.InsertAt(0, documents[index].GetElement("_id"));
                    documents[index] = replacement;
                    matched++;
                }
            }
            // nModified equals the matched count here; MongoDB counts only documents whose content
            // actually changed.
            return new BsonDocument { { "n", matched }, { "nModified", matched }, { "ok", 1.0 } };
        }

        private static BsonDocument Delete(string ns, BsonDocument command)
        {
            int deleted = 0;
            lock (collections)
            {
                foreach (BsonValue delete in command["deletes"].AsBsonArray)
                {
                    List<BsonDocument> documents = Collection(ns);
                    BsonDocument filter = delete["q"].AsBsonDocument;
                    if (delete["limit"].ToInt32() == 1)
                    {
                        int index = documents.FindIndex(d => Matches(d, filter));
                        if (index < 0) continue;
                        documents.RemoveAt(index);
                        deleted++;
                    }
                    else
                    {
                        deleted += documents.RemoveAll(d => Matches(d, filter));
                    }
                }
            }
            return new BsonDocument { { "n", deleted }, { "ok", 1.0 } };
        }

        private static List<BsonDocument> Collection(string ns)
        {
            if (!collections.TryGetValue(ns, out List<BsonDocument> documents))
            {
                documents = new List<BsonDocument>();
                collections[ns] = documents;
            }
            return documents;
        }

        /// <summary>
        /// Equality on each top-level field of the filter; a null value also matches a missing field.
        /// </summary>
        private static bool Matches(BsonDocument document, BsonDocument filter)
        {
            // A filter value holding an operator such as $in, or a dotted field name, is compared
            // literally here, whereas MongoDB evaluates operators and paths.
            foreach (BsonElement condition in filter)
            {
                BsonValue value = document.GetValue(condition.Name, BsonNull.Value);
                if (!value.Equals(condition.Value)) return false;
            }
            return true;
        }

        private static BsonDocument ReadDocument(byte[] buffer, ref int offset)
        {
            int size = BitConverter.ToInt32(buffer, offset);
            BsonDocument document = BsonSerializer.Deserialize<BsonDocument>(new ReadOnlySpan<byte>(buffer, offset, size).ToArray());
            offset += size;
            return document;
        }

        private static byte[] Reply(BsonDocument document)
        {
            // flags, cursor id, starting from, number returned, then the document
            var reply = new MemoryStream();
            var writer = new BinaryWriter(reply);
            writer.Write(0);
            writer.Write(0L);
            writer.Write(0);
            writer.Write(1);
            writer.Write(document.ToBson());
            return reply.ToArray();
        }

        private static byte[] Message(BsonDocument document)
        {
            // no flags, then one body section
            var message = new MemoryStream();
            var writer = new BinaryWriter(message);
            writer.Write(0);
            writer.Write((byte)0);
            writer.Write(document.ToBson());
            return message.ToArray();
        }

        private static void Send(NetworkStream stream, int responseTo, int opCode, byte[] body)
        {
            var message = new MemoryStream();
            var writer = new BinaryWriter(message);
            writer.Write(16 + body.Length);
            writer.Write(Interlocked.Increment(ref requestId));
            writer.Write(responseTo);
            writer.Write(opCode);
            writer.Write(body);
            stream.Write(message.ToArray());
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }
    }
}
