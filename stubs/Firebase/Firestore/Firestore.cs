// Stand-in for Firebase Firestore: a small working document store. Documents (field maps) live in
// memory keyed by their slash path, are saved to firestore.json in the data folder after each write
// and read back at first use. References, queries (where, order, limit), transactions and snapshot
// listeners work on that store; every Task comes back already completed (or faulted).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Firebase.Firestore
{
    public sealed class FirebaseFirestore
    {
        private static FirebaseFirestore _default;
        private readonly string _folder;
        private readonly object _gate = new object();
        private readonly SortedDictionary<string, Dictionary<string, object>> _docs =
            new SortedDictionary<string, Dictionary<string, object>>(StringComparer.Ordinal);
        private readonly List<ListenerRegistration> _listeners = new List<ListenerRegistration>();

        // One instance per data folder and start of the engine (EngineLoop.Reset): a new one reads that folder's firestore.json.
        public static FirebaseFirestore DefaultInstance
        {
            get
            {
                var folder = FirebaseData.Folder;
                if (_default == null || _default._folder != folder || _default._generation != UnityEngine.EngineLoop.Generation) _default = new FirebaseFirestore(folder);
                return _default;
            }
        }

        private readonly int _generation = UnityEngine.EngineLoop.Generation;

        private FirebaseFirestore(string folder)
        {
            _folder = folder;
            var file = Path.Combine(folder, "firestore.json");
            if (!File.Exists(file)) return;
            var reader = new JsonTextReader(new StringReader(File.ReadAllText(file))) { DateParseHandling = DateParseHandling.None };
            foreach (var document in JObject.Load(reader).Properties())
                _docs[Paths.Check(document.Name, false)] = Values.FromJson(document.Value) as Dictionary<string, object>
                    ?? throw new FormatException($"firestore.json: \"{document.Name}\" must hold an object of fields");
        }

        public CollectionReference Collection(string path) => new CollectionReference(this, Paths.Check(path, true));

        public DocumentReference Document(string path) => new DocumentReference(this, Paths.Check(path, false));

        // Runs the function (its reads see the store as it is, its writes are buffered), then applies
        // all its writes at once. If the function throws, nothing is written.
        public async Task RunTransactionAsync(Func<Transaction, Task> updateFunction)
        {
            var transaction = new Transaction(this);
            // The update function runs once and its writes are committed without checking whether
            // the documents it read have changed since. Firestore, unlike this stub, reruns the
            // function when those documents change before the commit, up to a retry limit.
            await updateFunction(transaction);
            Commit(transaction.Writes);
        }

        internal DocumentSnapshot Read(DocumentReference document)
        {
            lock (_gate)
                return new DocumentSnapshot(document,
                    _docs.TryGetValue(document.Path, out var data) ? (Dictionary<string, object>)Values.Copy(data) : null);
        }

        internal QuerySnapshot Run(Query query)
        {
            lock (_gate) return new QuerySnapshot(query.Evaluate(_docs));
        }

        internal Task CommitAsync(Func<Write> write)
        {
            try
            {
                Commit(new List<Write> { write() });
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }

        internal void Commit(List<Write> writes)
        {
            lock (_gate)
            {
                // ServerTimestamp sentinels resolve to this local clock reading at commit.
                // Firestore, unlike this stub, fills them with the server's time.
                var now = Timestamp.GetCurrentTimestamp();
                var changed = new Dictionary<string, Dictionary<string, object>>();
                foreach (var write in writes)
                {
                    var current = changed.TryGetValue(write.Path, out var pending) ? pending
                        : _docs.TryGetValue(write.Path, out var stored) ? stored : null;
                    changed[write.Path] = Apply(write, current, now);
                }
                foreach (var entry in changed)
                {
                    if (entry.Value == null) _docs.Remove(entry.Key);
                    else _docs[entry.Key] = entry.Value;
                }
                Save();
            }
            ListenerRegistration[] listeners;
            lock (_gate) listeners = _listeners.ToArray();
            foreach (var listener in listeners) listener.Check();
        }

        internal ListenerRegistration AddListener(Func<(object state, Action deliver)> read)
        {
            var registration = new ListenerRegistration(this, read);
            lock (_gate) _listeners.Add(registration);
            registration.Check();
            return registration;
        }

        internal void RemoveListener(ListenerRegistration registration)
        {
            lock (_gate) _listeners.Remove(registration);
        }

        private static Dictionary<string, object> Apply(Write write, Dictionary<string, object> current, Timestamp now)
        {
            switch (write.Kind)
            {
                case WriteKind.Delete:
                    return null;
                case WriteKind.Set:
                    // In a plain set, FieldValue.Delete entries are silently dropped by Resolve.
                    // Firestore, unlike this stub, rejects a delete sentinel in a set without
                    // merge.
                    return (Dictionary<string, object>)Resolve(write.Data, null, now);
                case WriteKind.Merge:
                    var merged = current == null ? new Dictionary<string, object>() : (Dictionary<string, object>)Values.Copy(current);
                    Merge(merged, write.Data, now);
                    return merged;
                default:
                    if (current == null) throw new FirebaseException(FirebaseData.NotFound, $"No document to update: {write.Path}");
                    var updated = (Dictionary<string, object>)Values.Copy(current);
                    foreach (var entry in write.Data) SetPath(updated, entry.Key, entry.Value, now);
                    return updated;
            }
        }

        private static bool IsDelete(object value) => value is FieldValue { What: FieldValue.Kind.Delete };

        // Replaces the sentinels in a new value: server time, the incremented number; Delete drops a field.
        private static object Resolve(object value, object old, Timestamp now)
        {
            switch (value)
            {
                case FieldValue { What: FieldValue.Kind.ServerTimestamp }:
                    return now;
                case FieldValue { What: FieldValue.Kind.Increment } increment:
                    if (old is long a && increment.Operand is long b) return a + b;
                    return old is long or double ? Convert.ToDouble(old) + Convert.ToDouble(increment.Operand) : increment.Operand;
                case Dictionary<string, object> map:
                    var oldMap = old as Dictionary<string, object>;
                    var result = new Dictionary<string, object>();
                    foreach (var entry in map)
                        if (!IsDelete(entry.Value))
                            result[entry.Key] = Resolve(entry.Value, oldMap != null && oldMap.TryGetValue(entry.Key, out var o) ? o : null, now);
                    return result;
                default:
                    return value;
            }
        }

        private static void Merge(Dictionary<string, object> target, Dictionary<string, object> data, Timestamp now)
        {
            foreach (var entry in data)
            {
                target.TryGetValue(entry.Key, out var old);
                if (IsDelete(entry.Value)) target.Remove(entry.Key);
                else if (entry.Value is Dictionary<string, object> map && old is Dictionary<string, object> oldMap) Merge(oldMap, map, now);
                else target[entry.Key] = Resolve(entry.Value, old, now);
            }
        }

        // UpdateAsync's keys are field paths: "a.b" sets field b inside map a.
        private static void SetPath(Dictionary<string, object> fields, string path, object value, Timestamp now)
        {
            var parts = path.Split('.');
            var map = fields;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(map.TryGetValue(parts[i], out var next) && next is Dictionary<string, object> child))
                    map[parts[i]] = child = new Dictionary<string, object>();
                map = child;
            }
            var last = parts[parts.Length - 1];
            map.TryGetValue(last, out var old);
            if (IsDelete(value)) map.Remove(last);
            else map[last] = Resolve(value, old, now);
        }

        private void Save()
        {
            Directory.CreateDirectory(_folder);
            var root = new JObject(_docs.Select(entry => new JProperty(entry.Key, Values.ToJson(entry.Value))));
            File.WriteAllText(Path.Combine(_folder, "firestore.json"), root.ToString(Formatting.Indented));
        }
    }

    internal static class Paths
    {
        // Collections have an odd number of segments ("users/u1/mail"), documents an even one.
        internal static string Check(string path, bool collection)
        {
            var parts = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || (parts.Length % 2 == 1) != collection)
                throw new ArgumentException($"Not a {(collection ? "collection" : "document")} path: \"{path}\"");
            return string.Join("/", parts);
        }
    }

    internal enum WriteKind { Set, Merge, Update, Delete }

    internal sealed class Write
    {
        internal string Path;
        internal WriteKind Kind;
        internal Dictionary<string, object> Data;

        /// <summary>
        /// Any non-null SetOptions makes the write a full merge of every given field, and the
        /// options' contents are ignored. In Firestore, SetOptions.MergeFields limits the merge to
        /// the listed fields.
        /// </summary>
        internal static Write Set(DocumentReference document, object data, SetOptions options) => new Write
        {
            Path = document.Path,
            Kind = options != null ? WriteKind.Merge : WriteKind.Set,
            Data = Values.ToStore(data) as Dictionary<string, object>
                ?? throw new ArgumentException("Document data must be a map or a [FirestoreData] object")
        };

        internal static Write Update(DocumentReference document, IDictionary<string, object> updates) => new Write
        {
            Path = document.Path,
            Kind = WriteKind.Update,
            Data = updates.ToDictionary(entry => entry.Key, entry => Values.ToStore(entry.Value))
        };

        internal static Write Delete(DocumentReference document) => new Write { Path = document.Path, Kind = WriteKind.Delete };
    }

    public sealed class DocumentReference
    {
        private readonly FirebaseFirestore _db;

        internal DocumentReference(FirebaseFirestore db, string path) { _db = db; Path = path; }

        internal string Path { get; }

        public string Id => Path.Substring(Path.LastIndexOf('/') + 1);

        public CollectionReference Parent => new CollectionReference(_db, Path.Substring(0, Path.LastIndexOf('/')));

        public CollectionReference Collection(string path) => new CollectionReference(_db, Paths.Check(Path + "/" + path, true));

        /// <summary>
        /// The source argument is ignored, so the in-memory store is always read. Firestore, unlike
        /// this stub, chooses between cache and server by Source.
        /// </summary>
        public Task<DocumentSnapshot> GetSnapshotAsync(Source source = Source.Default) => Task.FromResult(_db.Read(this));

        public Task SetAsync(object documentData, SetOptions options = null) => _db.CommitAsync(() => Write.Set(this, documentData, options));

        public Task UpdateAsync(IDictionary<string, object> updates) => _db.CommitAsync(() => Write.Update(this, updates));

        public Task UpdateAsync(string field, object value) => UpdateAsync(new Dictionary<string, object> { { field, value } });

        public Task DeleteAsync() => _db.CommitAsync(() => Write.Delete(this));

        public ListenerRegistration Listen(Action<DocumentSnapshot> callback) => _db.AddListener(() =>
        {
            var snapshot = _db.Read(this);
            return (snapshot.Data, () => callback(snapshot));
        });
    }

    public class Query
    {
        private const int Equal = 0, Greater = 1;
        internal readonly FirebaseFirestore Db;
        internal readonly string CollectionPath;
        private readonly List<(string field, int op, object value)> _filters;
        private readonly List<(string field, bool descending)> _orders;
        private readonly int _limit;

        internal Query(FirebaseFirestore db, string collectionPath)
            : this(db, collectionPath, new List<(string, int, object)>(), new List<(string, bool)>(), -1) { }

        private Query(FirebaseFirestore db, string collectionPath, List<(string, int, object)> filters, List<(string, bool)> orders, int limit)
        {
            Db = db;
            CollectionPath = collectionPath;
            _filters = filters;
            _orders = orders;
            _limit = limit;
        }

        public Query WhereEqualTo(string field, object value) => Filter(field, Equal, value);

        public Query WhereGreaterThan(string field, object value) => Filter(field, Greater, value);

        public Query OrderBy(string field) => new Query(Db, CollectionPath, _filters, _orders.Append((field, false)).ToList(), _limit);

        public Query OrderByDescending(string field) => new Query(Db, CollectionPath, _filters, _orders.Append((field, true)).ToList(), _limit);

        public Query Limit(int limit) => new Query(Db, CollectionPath, _filters, _orders, limit);

        /// <summary>
        /// As with documents, Source is ignored and the query always runs on the in-memory store.
        /// Firestore honours the cache or server choice.
        /// </summary>
        public Task<QuerySnapshot> GetSnapshotAsync(Source source = Source.Default) => Task.FromResult(Db.Run(this));

        public ListenerRegistration Listen(Action<QuerySnapshot> callback) => Db.AddListener(() =>
        {
            var snapshot = Db.Run(this);
            return (snapshot.State, () => callback(snapshot));
        });

        private Query Filter(string field, int op, object value) =>
            new Query(Db, CollectionPath, _filters.Append((field, op, Values.ToStore(value))).ToList(), _orders, _limit);

        // Firestore's rules: a document lacking a filtered or ordered field is left out; results are
        // ordered by the OrderBy fields, then by any inequality-filtered field, then by document id.
        internal List<DocumentSnapshot> Evaluate(SortedDictionary<string, Dictionary<string, object>> docs)
        {
            var prefix = CollectionPath + "/";
            var order = new List<(string field, bool descending)>(_orders);
            bool lastDescending = order.Count > 0 && order[order.Count - 1].descending;
            foreach (var filter in _filters)
                if (filter.op != Equal && !order.Exists(o => o.field == filter.field)) order.Add((filter.field, lastDescending));

            var rows = new List<(string path, Dictionary<string, object> fields, object[] keys)>();
            foreach (var doc in docs)
            {
                if (!doc.Key.StartsWith(prefix, StringComparison.Ordinal) || doc.Key.IndexOf('/', prefix.Length) >= 0) continue;
                if (!_filters.All(f => Values.TryGetPath(doc.Value, f.field, out var v) && Matches(v, f.op, f.value))) continue;
                var keys = new object[order.Count];
                bool complete = true;
                for (int i = 0; i < order.Count; i++) complete &= Values.TryGetPath(doc.Value, order[i].field, out keys[i]);
                if (complete) rows.Add((doc.Key, doc.Value, keys));
            }
            rows.Sort((a, b) =>
            {
                for (int i = 0; i < order.Count; i++)
                {
                    int c = Values.Compare(a.keys[i], b.keys[i]);
                    if (c != 0) return order[i].descending ? -c : c;
                }
                int byId = string.CompareOrdinal(a.path, b.path);
                return lastDescending ? -byId : byId;
            });
            return rows.Take(_limit < 0 ? rows.Count : _limit)
                .Select(r => new DocumentSnapshot(new DocumentReference(Db, r.path), (Dictionary<string, object>)Values.Copy(r.fields)))
                .ToList();
        }

        private static bool Matches(object value, int op, object wanted) => op == Equal
            ? Values.Same(value, wanted)
            : Values.Rank(value) == Values.Rank(wanted) && Values.Compare(value, wanted) > 0;
    }

    public sealed class CollectionReference : Query
    {
        internal CollectionReference(FirebaseFirestore db, string path) : base(db, path) { }

        public string Id => CollectionPath.Substring(CollectionPath.LastIndexOf('/') + 1);

        // The document that holds this collection, or null for a top-level collection.
        public DocumentReference Parent =>
            CollectionPath.Contains('/') ? new DocumentReference(Db, CollectionPath.Substring(0, CollectionPath.LastIndexOf('/'))) : null;

        // A new document with a random 20-character id.
        public DocumentReference Document()
        {
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
            var id = new char[20];
            for (int i = 0; i < id.Length; i++) id[i] = chars[Random.Shared.Next(chars.Length)];
            return new DocumentReference(Db, CollectionPath + "/" + new string(id));
        }

        public DocumentReference Document(string path) => new DocumentReference(Db, Paths.Check(CollectionPath + "/" + path, false));
    }

    public sealed class DocumentSnapshot
    {
        internal readonly Dictionary<string, object> Data;

        internal DocumentSnapshot(DocumentReference reference, Dictionary<string, object> data)
        {
            Reference = reference;
            Data = data;
        }

        public DocumentReference Reference { get; }

        public string Id => Reference.Id;

        public bool Exists => Data != null;

        public Dictionary<string, object> ToDictionary() => Data == null ? null : (Dictionary<string, object>)Values.Copy(Data);

        public T ConvertTo<T>() => Data == null ? default : (T)Values.FromStore(Data, typeof(T));

        public bool ContainsField(string path) => Data != null && Values.TryGetPath(Data, path, out _);

        public T GetValue<T>(string path)
        {
            if (Data == null || !Values.TryGetPath(Data, path, out var value))
                throw new InvalidOperationException($"Field \"{path}\" not found in document {Reference.Path}");
            return (T)Values.FromStore(value, typeof(T));
        }

        // False when the field is missing or does not convert to T.
        public bool TryGetValue<T>(string path, out T value)
        {
            value = default;
            if (Data == null || !Values.TryGetPath(Data, path, out var stored)) return false;
            try
            {
                value = (T)Values.FromStore(stored, typeof(T));
                return true;
            }
            catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return false;
            }
        }
    }

    public sealed class QuerySnapshot
    {
        private readonly List<DocumentSnapshot> _documents;

        internal QuerySnapshot(List<DocumentSnapshot> documents) { _documents = documents; }

        public IEnumerable<DocumentSnapshot> Documents => _documents;

        public int Count => _documents.Count;

        internal object State => _documents.SelectMany(d => new object[] { d.Reference.Path, d.Data }).ToList();
    }

    public sealed class Transaction
    {
        private readonly FirebaseFirestore _db;
        internal readonly List<Write> Writes = new List<Write>();

        internal Transaction(FirebaseFirestore db) { _db = db; }

        public Task<DocumentSnapshot> GetSnapshotAsync(DocumentReference documentReference)
        {
            if (Writes.Count > 0)
                return Task.FromException<DocumentSnapshot>(new InvalidOperationException("A transaction must do all its reads before its writes"));
            return Task.FromResult(_db.Read(documentReference));
        }

        public void Set(DocumentReference documentReference, object documentData, SetOptions options = null) =>
            Writes.Add(Write.Set(documentReference, documentData, options));

        public void Update(DocumentReference documentReference, IDictionary<string, object> updates) =>
            Writes.Add(Write.Update(documentReference, updates));

        public void Delete(DocumentReference documentReference) => Writes.Add(Write.Delete(documentReference));
    }

    // A snapshot listener: called once at registration and again whenever a write changes what it
    // watches, on the SynchronizationContext current at Listen time (posted), or directly without one.
    public sealed class ListenerRegistration : IDisposable
    {
        private readonly FirebaseFirestore _db;
        private readonly Func<(object state, Action deliver)> _read;
        private readonly SynchronizationContext _context = SynchronizationContext.Current;
        private object _last;
        private bool _delivered, _stopped;

        internal ListenerRegistration(FirebaseFirestore db, Func<(object state, Action deliver)> read)
        {
            _db = db;
            _read = read;
        }

        internal void Check()
        {
            if (_stopped) return;
            var (state, deliver) = _read();
            if (_delivered && Values.Same(_last, state)) return;
            _delivered = true;
            _last = state;
            if (_context != null)
            {
                _context.Post(_ => { if (!_stopped) deliver(); }, null);
                return;
            }
            try
            {
                deliver();
            }
            catch (Exception e)
            {
                // A failing callback must not fail the write that triggered it.
                Console.WriteLine($"[Firestore] snapshot listener threw: {e}");
            }
        }

        public void Stop()
        {
            _stopped = true;
            _db.RemoveListener(this);
        }

        public void Dispose() => Stop();
    }
}
