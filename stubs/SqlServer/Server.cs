// A stand-in for SQL Server, not SQL Server itself: a small TDS 7.4 server without encryption that
// keeps one database in memory and runs the T-SQL that AuditGen, its tests and its generated
// scripts send, and no more. Use a real SQL Server for real work.
// Start: SqlServer [port, 14330 by default] [.sql files to run first, batches split by GO lines]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

static class Db
{
    public static int Ids;
    public static readonly List<Obj> Objs = new();
    public static readonly List<string> Schemas = new() { "dbo", "INFORMATION_SCHEMA", "sys" };
    public static readonly IFormatProvider Inv = System.Globalization.CultureInfo.InvariantCulture;
    static readonly object Lock = new();

    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static string Str(object v) => Convert.ToString(v, Inv);
    public static Dictionary<string, object> Row() => new(StringComparer.OrdinalIgnoreCase);
    public static void BVar(BinaryWriter w, string s) { w.Write((byte)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }

    static void Main(string[] args)
    {
        foreach (var f in args.Skip(1))
            foreach (var b in Regex.Split(File.ReadAllText(f), @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                new Parser(b, new Ctx(null, Row(), null, null, null), null).Batch(true);
        var l = new TcpListener(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 14330);
        l.Start();
        Console.WriteLine("Listening on " + l.LocalEndpoint);
        while (true) { var c = l.AcceptTcpClient(); new Thread(() => Serve(c)).Start(); }
    }

    static byte[] Read(Stream s, int n) { var b = new byte[n]; s.ReadExactly(b); return b; }

    // One message a turn: PRELOGIN, LOGIN7, a SQL batch, an RPC (sp_executesql) or an attention.
    static void Serve(TcpClient c)
    {
        c.NoDelay = true;
        using var s = c.GetStream();
        try
        {
            while (true)
            {
                var m = new MemoryStream(); byte[] h;
                do { h = Read(s, 8); m.Write(Read(s, (h[2] << 8 | h[3]) - 8)); } while ((h[1] & 1) == 0);
                var o = new MemoryStream(); var w = new BinaryWriter(o);
                if (h[0] == 0x12) w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 });
                else if (h[0] == 0x10)
                {
                    const string name = "SQL Server stand-in";
                    w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD });
                    // The login packet is never read, so any user name and password are accepted,
                    // where SQL Server checks the credentials.
                    w.Write((ushort)(10 + 2 * name.Length)); w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                    BVar(w, name); w.Write(new byte[] { 16, 0, 0, 0 }); Parser.Done(w, 0, 0, 0);
                }
                else if (h[0] == 6) Parser.Done(w, 0x20, 0, 0);
                else lock (Lock) Exec(m.ToArray(), h[0], w);
                var d = o.ToArray();
                for (int p = 0, n; p < d.Length; p += n)
                {
                    n = Math.Min(4088, d.Length - p);
                    s.Write(new byte[] { 4, (byte)(p + n == d.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                    s.Write(d, p, n);
                }
            }
        }
        catch (Exception) { }
    }

    static void Exec(byte[] d, int type, BinaryWriter w)
    {
        int p = BitConverter.ToInt32(d, 0);
        string sql = null; var prm = Row();
        if (type == 1) sql = Encoding.Unicode.GetString(d, p, d.Length - p);
        else
            for (p += 6; p < d.Length;)
            {
                int n = d[p] * 2; var name = Encoding.Unicode.GetString(d, p + 1, n); p += n + 2;
                var v = Val(d, ref p);
                // The procedure id is skipped, so every RPC runs as sp_executesql would. The first
                // parameter is taken as the SQL text, and only named parameters after it become
                // variables.
                if (sql == null) sql = (string)v; else if (name != "") prm[name] = v;
            }
        try { new Parser(sql, new Ctx(null, prm, null, null, null), w).Batch(true); Parser.Done(w, 0, 0, 0); }
        catch (Exception e)
        {
            var m = new MemoryStream(); var b = new BinaryWriter(m);
            b.Write((e as Err)?.N ?? 50000); b.Write((byte)1); b.Write((byte)16);
            b.Write((ushort)e.Message.Length); b.Write(Encoding.Unicode.GetBytes(e.Message));
            BVar(b, "standin"); BVar(b, ""); b.Write(1);
            w.Write((byte)0xAA); w.Write((ushort)m.Length); w.Write(m.ToArray()); Parser.Done(w, 2, 0, 0);
        }
    }

    // An RPC parameter's value: NVARCHAR, NTEXT, INTN or FLTN.
    static object Val(byte[] d, ref int p)
    {
        byte t = d[p++]; int n;
        if (t == 0xE7 || t == 0x63)
        {
            if (t == 0xE7) { p += 7; n = BitConverter.ToUInt16(d, p); p += 2; if (n == 0xFFFF) return null; }
            else { p += 9; n = BitConverter.ToInt32(d, p); p += 4; }
            p += n; return Encoding.Unicode.GetString(d, p - n, n);
        }
        p++; n = d[p++]; p += n;
        if (n == 0) return null;
        if (t == 0x6D) return n == 4 ? BitConverter.ToSingle(d, p - 4) : BitConverter.ToDouble(d, p - 8);
        return n == 8 ? BitConverter.ToInt64(d, p - 8) : (object)BitConverter.ToInt32(d, p - 4);
    }
}

record Tok(char K, string V);
record Ctx(Dictionary<string, object> Row, Dictionary<string, object> Prm, Rel Ins, Rel Del, HashSet<string> Upd);
record Rel(string[] Cols, List<Dictionary<string, object>> Rows);
record Res(string[] Cols, List<object[]> Rows);
class Err(int n, string m) : Exception(m) { public int N = n; }
class Col { public string Name, Type; public int? Len, Prec, Scale; public bool Null = true; public Func<Ctx, object> Def; public Dictionary<string, object> Props = Db.Row(); }
// A table, or a trigger when On is set.
class Obj { public string Schema, Name; public int Id = ++Db.Ids; public List<Col> Cols; public List<Dictionary<string, object>> Rows = new(); public Obj On; public List<Tok> Body; }

// Parses a batch and runs each statement as it is parsed; with run false it only parses.
class Parser
{
    static readonly Regex Rx = new(@"\s+|--[^\n]*|\[((?:[^\]]|\]\])*)\]|N?'((?:[^']|'')*)'|(\d+(?:\.\d+)?)|([@#]*[A-Za-z_][\w@#$]*)|(<>|!=|<=|>=|\S)");
    static readonly Tok End = new('e', "end of batch");
    readonly List<Tok> t; int i; readonly Ctx c; readonly BinaryWriter o;

    public Parser(string sql, Ctx c, BinaryWriter o) : this(Rx.Matches(sql).Select(m =>
        m.Groups[1].Success ? new Tok('q', m.Groups[1].Value.Replace("]]", "]")) :
        m.Groups[2].Success ? new Tok('s', m.Groups[2].Value.Replace("''", "'")) :
        m.Groups[3].Success ? new Tok('n', m.Value) : m.Groups[4].Success ? new Tok('w', m.Value) :
        m.Groups[5].Success ? new Tok('p', m.Value) : null).Where(x => x != null).ToList(), c, o) { }
    Parser(List<Tok> t, Ctx c, BinaryWriter o) { this.t = t; this.c = c; this.o = o; }

    Tok At(int k) => k < t.Count ? t[k] : End;
    bool Is(string w) => At(i).K is 'w' or 'p' && Db.Eq(At(i).V, w);
    bool Take(string w) { if (!Is(w)) return false; i++; return true; }
    void Need(string w) { if (!Take(w)) throw Bad(); }
    Err Bad() => new(102, $"Incorrect syntax near '{At(i).V}'.");
    string Id() => At(i).K is 'w' or 'q' ? t[i++].V : throw Bad();
    int Num() => At(i).K == 'n' ? int.Parse(t[i++].V) : throw Bad();
    public (string S, string N) Name() { var n = new List<string> { Id() }; while (Take(".")) n.Add(Id()); return (n.Count > 1 ? n[^2] : "dbo", n[^1]); }
    // A comma-separated list of items.
    List<T> Many<T>(Func<T> item) { var l = new List<T>(); do l.Add(item()); while (Take(",")); return l; }
    static bool Truth(object v) => v is true;

    public void Batch(bool run) { while (i < t.Count) if (!Take(";")) Stmt(run); }

    void Stmt(bool run)
    {
        int start = i;
        switch (At(i).K == 'w' ? t[i++].V.ToUpperInvariant() : throw Bad())
        {
            case "USE": Id(); break;
            // The option and its setting are read and ignored, so SET NOCOUNT ON does not stop the
            // row counts that SQL Server would suppress.
            case "SET": Id(); Id(); break;
            case "BEGIN": while (!Take("END")) if (!Take(";")) Stmt(run); break;
            case "IF":
                {
                    var e = Expr(); bool b = run && Truth(e(c)); Stmt(b);
                    if (Take("ELSE")) Stmt(run && !b);
                    break;
                }
            case "EXEC": case "EXECUTE":
                {
                    if (Take("(")) { var e = Expr(); Need(")"); if (run) new Parser(Db.Str(e(c)), c, null).Batch(true); break; }
                    var proc = Id(); var a = Many(Expr);
                    if (run) Proc(proc, a.Select(f => Db.Str(f(c))).ToArray(), a[1](c));
                    break;
                }
            case "CREATE":
                if (Take("SCHEMA"))
                {
                    var s = Id();
                    if (run && SchemaId(s) > 0) throw new Err(2714, $"There is already an object named '{s}' in the database.");
                    if (run) Db.Schemas.Add(s);
                }
                else if (Take("TABLE"))
                {
                    var (s, n) = Name(); Need("("); var cols = Many(ColDef); Need(")");
                    if (run) Db.Objs.Add(new Obj { Schema = Free(s, n), Name = n, Cols = cols });
                }
                else
                {
                    Need("TRIGGER");
                    if (start != 0) throw new Err(111, "'CREATE TRIGGER' must be the first statement in a query batch.");
                    var (_, n) = Name(); Need("ON"); var (s, tn) = Name(); Need("AFTER");
                    Many(Id); Need("AS");
                    var body = t.Skip(i).ToList(); i = t.Count;
                    // The schema written on the trigger's own name is ignored, and the table's
                    // schema is used instead; SQL Server rejects a trigger whose schema differs
                    // from its table's.
                    if (run) { var tb = Table(s, tn); Db.Objs.Add(new Obj { Schema = Free(tb.Schema, n), Name = n, On = tb, Body = body }); }
                }
                break;
            case "DROP":
                {
                    bool tr = Take("TRIGGER"); if (!tr) Need("TABLE");
                    var (s, n) = Name();
                    if (!run) break;
                    var ob = Find(s, n);
                    if (ob == null || (ob.On != null) != tr) throw new Err(3701, $"Cannot drop the {(tr ? "trigger" : "table")} '{n}', because it does not exist or you do not have permission.");
                    Db.Objs.RemoveAll(x => x == ob || x.On == ob);
                    break;
                }
            case "ALTER":
                {
                    if (Take("SCHEMA"))
                    {
                        var s = Id(); Need("TRANSFER"); var (os, n) = Name();
                        if (!run) break;
                        var tb = Table(os, n); Free(s, n);
                        foreach (var x in Db.Objs) if (x == tb || x.On == tb) x.Schema = s;
                        break;
                    }
                    Need("TABLE");
                    var (ts, tn) = Name();
                    if (Take("ADD"))
                    {
                        var cols = Many(ColDef);
                        if (!run) break;
                        var tb = Table(ts, tn);
                        foreach (var col in cols)
                        {
                            if (tb.Cols.Any(x => Db.Eq(x.Name, col.Name))) throw new Err(2705, $"Column names in each table must be unique. Column name '{col.Name}' in table '{tn}' is specified more than once.");
                            tb.Cols.Add(col);
                            // Existing rows take the column's default even when the column is
                            // nullable; SQL Server leaves them null unless WITH VALUES is given.
                            foreach (var r in tb.Rows) r[col.Name] = Conv(col.Def?.Invoke(c), col);
                        }
                    }
                    else if (Take("DROP"))
                    {
                        Need("COLUMN"); var names = Many(Id);
                        if (!run) break;
                        var tb = Table(ts, tn);
                        foreach (var col in names.Select(x => Column(tb, x)).ToList())
                        {
                            tb.Cols.Remove(col);
                            foreach (var r in tb.Rows) r.Remove(col.Name);
                        }
                    }
                    else
                    {
                        Need("ALTER"); Need("COLUMN"); var nc = new Col { Name = Id() }; TypeSpec(nc);
                        if (Take("NOT")) { Need("NULL"); nc.Null = false; } else Take("NULL");
                        if (!run) break;
                        var tb = Table(ts, tn); var col = Column(tb, nc.Name);
                        var vals = tb.Rows.Select(r => Conv(r[col.Name], nc)).ToList();
                        for (int k = 0; k < vals.Count; k++) tb.Rows[k][col.Name] = vals[k];
                        (nc.Name, nc.Def, nc.Props) = (col.Name, col.Def, col.Props);
                        tb.Cols[tb.Cols.IndexOf(col)] = nc;
                    }
                    break;
                }
            case "SELECT": { i--; var q = Select(); if (run) Send(q(c)); break; }
            case "INSERT":
                {
                    Take("INTO"); var (s, n) = Name(); List<string> names = null;
                    if (Take("(")) { names = Many(Id); Need(")"); }
                    Func<Ctx, List<object[]>> src;
                    if (Take("VALUES"))
                    {
                        var rows = new List<List<Func<Ctx, object>>>();
                        do { Need("("); rows.Add(Many(Expr)); Need(")"); } while (Take(","));
                        src = x => rows.Select(r => r.Select(e => e(x)).ToArray()).ToList();
                    }
                    else { var q = Select(); src = x => q(x).Rows; }
                    if (!run) break;
                    var tb = Table(s, n);
                    // Timestamp columns get no value and stay null, where SQL Server fills each
                    // one with a row version.
                    var cols = names?.Select(x => Column(tb, x)).ToList() ?? tb.Cols.Where(x => x.Type != "timestamp").ToList();
                    var added = new List<Dictionary<string, object>>();
                    foreach (var v in src(c))
                    {
                        if (v.Length != cols.Count) throw new Err(121, "The INSERT statement has more or fewer values than columns.");
                        var r = Db.Row();
                        foreach (var col in tb.Cols) { int k = cols.IndexOf(col); r[col.Name] = Conv(k >= 0 ? v[k] : col.Def?.Invoke(c), col); }
                        added.Add(r);
                    }
                    tb.Rows.AddRange(added);
                    Fire(tb, added, new(), tb.Cols.Select(x => x.Name));
                    Done(o, 0x11, 0, added.Count);
                    break;
                }
            case "UPDATE":
                {
                    var (s, n) = Name(); Need("SET");
                    var sets = new List<(string N, Func<Ctx, object> E)>();
                    do { var cn = Id(); Need("="); sets.Add((cn, Expr())); } while (Take(","));
                    var w = Where();
                    if (!run) break;
                    var tb = Table(s, n); var cols = sets.Select(x => Column(tb, x.N)).ToList();
                    var hit = tb.Rows.Where(r => w(c with { Row = r })).ToList();
                    var old = hit.Select(r => new Dictionary<string, object>(r, StringComparer.OrdinalIgnoreCase)).ToList();
                    foreach (var r in hit)
                    {
                        // Rows are changed one at a time, so a conversion error partway through
                        // leaves the earlier rows updated; in SQL Server the statement fails as a
                        // whole.
                        var vals = sets.Select((x, k) => Conv(x.E(c with { Row = r }), cols[k])).ToList();
                        for (int k = 0; k < vals.Count; k++) r[cols[k].Name] = vals[k];
                    }
                    Fire(tb, hit, old, cols.Select(x => x.Name));
                    Done(o, 0x11, 0, hit.Count);
                    break;
                }
            case "DELETE":
                {
                    Take("FROM"); var (s, n) = Name(); var w = Where();
                    if (!run) break;
                    var tb = Table(s, n); var hit = tb.Rows.Where(r => w(c with { Row = r })).ToList();
                    tb.Rows.RemoveAll(hit.Contains);
                    Fire(tb, new(), hit, []);
                    Done(o, 0x11, 0, hit.Count);
                    break;
                }
            default: i--; throw Bad();
        }
    }

    Col ColDef()
    {
        var col = new Col { Name = Id() }; TypeSpec(col);
        while (true)
            if (Take("NOT")) { Need("NULL"); col.Null = false; }
            else if (Take("DEFAULT")) col.Def = Expr();
            else if (!Take("NULL")) return col;
    }

    void TypeSpec(Col col)
    {
        col.Type = Id().ToLowerInvariant(); int? a = null, b = null;
        if (Take("(")) { a = Take("MAX") ? -1 : Num(); if (Take(",")) b = Num(); Need(")"); }
        if (col.Type is "decimal" or "numeric") { col.Prec = a ?? 18; col.Scale = b ?? 0; }
        else if (col.Type.EndsWith("char")) col.Len = a ?? 1;
    }

    static object Conv(object v, Col col)
    {
        if (v == null) return col.Null ? null : throw new Err(515, $"Cannot insert the value NULL into column '{col.Name}'; column does not allow nulls.");
        return col.Type switch
        {
            "int" => (int)Convert.ToDecimal(v, Db.Inv),
            "float" or "real" => Convert.ToDouble(v, Db.Inv),
            "decimal" or "numeric" => Math.Round(Convert.ToDecimal(v, Db.Inv), col.Scale.Value),
            "datetime" => Convert.ToDateTime(v, Db.Inv),
            "image" or "timestamp" => v,
            _ => Db.Str(v)
        };
    }

    // Tables and triggers share one name space per schema.
    static Obj Find(string s, string n) => Db.Objs.Find(o => Db.Eq(o.Schema, s) && Db.Eq(o.Name, n));
    static int SchemaId(string s) => Db.Schemas.FindIndex(x => Db.Eq(x, s)) + 1;
    static Obj Table(string s, string n) => Find(s, n) is { On: null } tb ? tb : throw new Err(208, $"Invalid object name '{s}.{n}'.");
    static Col Column(Obj tb, string n) => tb.Cols.Find(x => Db.Eq(x.Name, n)) ?? throw new Err(207, $"Invalid column name '{n}'.");

    // The schema, when it exists and holds no object of that name.
    static string Free(string s, string n)
    {
        if (SchemaId(s) == 0) throw new Err(2760, $"The specified schema name \"{s}\" either does not exist or you do not have permission to use it.");
        if (Find(s, n) != null) throw new Err(2714, $"There is already an object named '{n}' in the database.");
        return s;
    }

    // sp_addextendedproperty / sp_updateextendedproperty name, value, 'SCHEMA', s, 'TABLE', t, 'COLUMN', c
    static void Proc(string p, string[] a, object value)
    {
        bool add = Db.Eq(p, "sp_addextendedproperty");
        if (!add && !Db.Eq(p, "sp_updateextendedproperty")) throw new Err(2812, $"Could not find stored procedure '{p}'.");
        var col = Column(Table(a[3], a[5]), a[7]);
        if (add == col.Props.ContainsKey(a[0])) throw new Err(15233, $"Property cannot be {(add ? "added" : "updated")}. Property '{a[0]}' {(add ? "already exists" : "does not exist")} for '{col.Name}'.");
        col.Props[a[0]] = value;
    }

    void Fire(Obj tb, List<Dictionary<string, object>> ins, List<Dictionary<string, object>> del, IEnumerable<string> upd)
    {
        var cols = tb.Cols.Select(x => x.Name).ToArray();
        foreach (var tr in Db.Objs.Where(x => x.On == tb).ToList())
            new Parser(tr.Body, new Ctx(null, Db.Row(), new Rel(cols, ins), new Rel(cols, del), new HashSet<string>(upd, StringComparer.OrdinalIgnoreCase)), null).Batch(true);
    }

    Func<Ctx, bool> Where()
    {
        if (!Take("WHERE")) return _ => true;
        var e = Expr(); return x => Truth(e(x));
    }

    Func<Ctx, object> Expr()
    {
        var l = And();
        while (Take("OR")) { var a = l; var b = And(); l = x => Truth(a(x)) || Truth(b(x)); }
        return l;
    }

    Func<Ctx, object> And()
    {
        var l = Not();
        while (Take("AND")) { var a = l; var b = Not(); l = x => Truth(a(x)) && Truth(b(x)); }
        return l;
    }

    Func<Ctx, object> Not()
    {
        if (Take("NOT")) { var e = Not(); return x => !Truth(e(x)); }
        var l = Prim();
        if (Take("IS")) { bool neg = Take("NOT"); Need("NULL"); return x => (l(x) == null) != neg; }
        var op = At(i).V;
        if (At(i).K != 'p' || op is not ("=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")) return l;
        i++; var r = Prim();
        return x =>
        {
            object a = l(x), b = r(x);
            // A comparison with null gives false rather than unknown, so NOT (x = NULL) is true
            // here but not in SQL Server.
            if (a == null || b == null) return false;
            int k = a is string sa && b is string sb ? string.Compare(sa.TrimEnd(), sb.TrimEnd(), StringComparison.OrdinalIgnoreCase)
                : Convert.ToDouble(a, Db.Inv).CompareTo(Convert.ToDouble(b, Db.Inv));
            return op switch { "=" => k == 0, "<>" or "!=" => k != 0, "<" => k < 0, ">" => k > 0, "<=" => k <= 0, _ => k >= 0 };
        };
    }

    Func<Ctx, object> Prim()
    {
        var k = At(i);
        if (Take("(")) { var e = Expr(); Need(")"); return e; }
        if (Take("EXISTS")) { Need("("); var q = Select(); Need(")"); return x => q(x).Rows.Count > 0; }
        if (Take("NULL") || Take("DEFAULT")) return _ => null;
        if (k.K is 's' or 'n')
        {
            i++; object v = k.K == 's' ? k.V : k.V.Contains('.') ? decimal.Parse(k.V, Db.Inv) : (object)int.Parse(k.V);
            return _ => v;
        }
        if (k.K == 'w' && k.V[0] == '@') { i++; return x => x.Prm.TryGetValue(k.V, out var v) ? v : throw new Err(137, $"Must declare the scalar variable \"{k.V}\"."); }
        if (k.K == 'w' && At(i + 1).V == "(")
        {
            i += 2; var f = k.V.ToUpperInvariant();
            if (f == "UPDATE") { var n = Id(); Need(")"); return x => x.Upd?.Contains(n) == true; }
            var a = Is(")") ? new() : Many(Expr); Need(")");
            if (f == "GETDATE") return _ => DateTime.Now;
            if (f == "SCHEMA_ID") return x => SchemaId(Db.Str(a[0](x))) is int s and > 0 ? s : null;
            if (f != "OBJECT_ID") throw new Err(195, $"'{k.V}' is not a recognized built-in function name.");
            return x => { var (s, n) = new Parser(Db.Str(a[0](x)), null, null).Name(); return Find(s, n)?.Id; };
        }
        var name = Id(); while (Take(".")) name = Id();
        return x => x.Row != null && x.Row.TryGetValue(name, out var v) ? v : throw new Err(207, $"Invalid column name '{name}'.");
    }

    Func<Ctx, Res> Select()
    {
        Need("SELECT");
        var items = new List<(string N, Func<Ctx, object> E)>(); bool star = false, count = false;
        do
        {
            if (Take("*")) star = true;
            else if (Is("COUNT") && At(i + 1).V == "(") { i += 2; Need("*"); Need(")"); count = true; }
            else { var k = At(i); items.Add((k.K is 'w' or 'q' ? k.V : "", Expr())); }
        } while (Take(","));
        Func<Ctx, Rel> src = _ => new Rel([], [null]);
        if (Take("FROM")) src = From();
        var w = Where();
        return x =>
        {
            var rel = src(x); var rows = rel.Rows.Where(r => w(x with { Row = r })).ToList();
            if (count) return new Res([""], [[rows.Count]]);
            return new Res(star ? rel.Cols : items.Select(y => y.N).ToArray(),
                rows.Select(r => star ? rel.Cols.Select(n => r[n]).ToArray() : items.Select(y => y.E(x with { Row = r })).ToArray()).ToList());
        };
    }

    Func<Ctx, Rel> From()
    {
        if (Take("fn_listextendedproperty"))
        {
            Need("("); var a = Many(Expr); Need(")");
            return x =>
            {
                var v = a.Select(f => Db.Str(f(x))).ToArray();
                // The property value keeps its stored type and goes out as int or nvarchar, not as
                // sql_variant as in SQL Server.
                return Mk(["objtype", "objname", "name", "value"], (Find(v[2], v[4])?.Cols ?? []).SelectMany(col =>
                    col.Props.Where(p => v[0] == "" || Db.Eq(p.Key, v[0])).Select(p => new object[] { "COLUMN", col.Name, p.Key, p.Value })));
            };
        }
        var (s, n) = Name();
        return x =>
        {
            if (Db.Eq(n, "inserted") && x.Ins != null) return x.Ins;
            if (Db.Eq(n, "deleted") && x.Del != null) return x.Del;
            var tables = Db.Objs.Where(y => y.On == null);
            if (Db.Eq(n, "sysobjects")) return Mk(["name", "xtype"], Db.Objs.Select(y => new object[] { y.Name, y.On == null ? "U" : "TR" }));
            if (Db.Eq(s, "INFORMATION_SCHEMA") && Db.Eq(n, "TABLES"))
                return Mk(["TABLE_SCHEMA", "TABLE_NAME", "TABLE_TYPE"], tables.Select(y => new object[] { y.Schema, y.Name, "BASE TABLE" }));
            if (Db.Eq(s, "INFORMATION_SCHEMA") && Db.Eq(n, "COLUMNS"))
                return Mk(["TABLE_SCHEMA", "TABLE_NAME", "COLUMN_NAME", "DATA_TYPE", "CHARACTER_MAXIMUM_LENGTH", "NUMERIC_PRECISION", "NUMERIC_SCALE"],
                    tables.SelectMany(y => y.Cols.Select(col => new object[] { y.Schema, y.Name, col.Name, col.Type, col.Len, col.Prec, col.Scale })));
            var tb = Table(s, n);
            return new Rel(tb.Cols.Select(col => col.Name).ToArray(), tb.Rows);
        };
    }

    static Rel Mk(string[] cols, IEnumerable<object[]> rows) =>
        new(cols, rows.Select(r => { var d = Db.Row(); for (int k = 0; k < cols.Length; k++) d[cols[k]] = r[k]; return d; }).ToList());

    // A result set: int columns as INTN, all others as NVARCHAR.
    void Send(Res r)
    {
        if (o == null) return;
        // A column is sent as int only when every value in it is int or null; all other values,
        // datetime and decimal included, are sent as text rather than in their own types.
        var ints = r.Cols.Select((_, k) => r.Rows.All(row => row[k] is null or int)).ToArray();
        o.Write((byte)0x81); o.Write((ushort)r.Cols.Length);
        for (int k = 0; k < r.Cols.Length; k++)
        {
            o.Write(0); o.Write((ushort)1);
            o.Write(ints[k] ? new byte[] { 0x26, 4 } : new byte[] { 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0x34 });
            Db.BVar(o, r.Cols[k]);
        }
        foreach (var row in r.Rows)
        {
            o.Write((byte)0xD1);
            for (int k = 0; k < row.Length; k++)
                if (ints[k]) { o.Write((byte)(row[k] == null ? 0 : 4)); if (row[k] != null) o.Write((int)row[k]); }
                else if (row[k] == null) o.Write((ushort)0xFFFF);
                else { var b = Encoding.Unicode.GetBytes(Db.Str(row[k])); o.Write((ushort)b.Length); o.Write(b); }
        }
        Done(o, 0x11, 0xC1, r.Rows.Count);
    }

    public static void Done(BinaryWriter o, int status, int cur, long n)
    {
        if (o == null) return;
        o.Write((byte)0xFD); o.Write((ushort)status); o.Write((ushort)cur); o.Write(n);
    }
}
