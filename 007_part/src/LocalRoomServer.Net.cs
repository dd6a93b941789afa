global using LiteNetLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

// The client's value format: a type code byte, then the value, little-endian
// (b byte, o bool, k short, i int, l long, f float, d double, s string, x bytes,
// y typed array, z object array, h Hashtable, D Dictionary, 0 null).
public class Protocol
{
    static readonly Type[] Types = { typeof(byte), typeof(bool), typeof(short), typeof(int), typeof(long), typeof(float), typeof(double), typeof(string), typeof(byte[]), typeof(Hashtable) };
    const string Codes = "bokilfdsxh";

    static byte CodeOf(Type t)
    {
        int i = Array.IndexOf(Types, t);
        if (i >= 0) return (byte)Codes[i];
        if (t.IsArray) return t == typeof(object[]) ? (byte)'z' : (byte)'y';
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return (byte)'D';
        throw new NotSupportedException("no wire type for " + t);
    }

    public static void Serialize(MemoryStream s, object v, bool withCode)
    {
        if (v == null) { if (withCode) s.WriteByte(0); return; }
        byte c = CodeOf(v.GetType());
        if (withCode) s.WriteByte(c);
        BinaryWriter w = new BinaryWriter(s);
        switch ((char)c)
        {
            case 'b': w.Write((byte)v); break;
            case 'o': w.Write((bool)v); break;
            case 'k': w.Write((short)v); break;
            case 'i': w.Write((int)v); break;
            case 'l': w.Write((long)v); break;
            case 'f': w.Write((float)v); break;
            case 'd': w.Write((double)v); break;
            case 's': { byte[] b = Encoding.UTF8.GetBytes((string)v); w.Write(b.Length); w.Write(b); break; }
            case 'x': w.Write(((byte[])v).Length); w.Write((byte[])v); break;
            case 'y':
            {
                Array a = (Array)v;
                w.Write(a.Length);
                w.Write(CodeOf(a.GetType().GetElementType()));
                foreach (object o in a) Serialize(s, o, false);
                break;
            }
            case 'z':
                w.Write(((object[])v).Length);
                foreach (object o in (object[])v) Serialize(s, o, true);
                break;
            case 'h':
                w.Write(((Hashtable)v).Count);
                foreach (DictionaryEntry e in (Hashtable)v) { Serialize(s, e.Key, true); Serialize(s, e.Value, true); }
                break;
            default:
            {
                Type[] g = v.GetType().GetGenericArguments();
                w.Write(CodeOf(g[0])); w.Write(CodeOf(g[1]));
                w.Write(((IDictionary)v).Count);
                foreach (DictionaryEntry e in (IDictionary)v) { Serialize(s, e.Key, false); Serialize(s, e.Value, false); }
                break;
            }
        }
    }

    static Type TypeOf(byte c)
    {
        int i = Codes.IndexOf((char)c);
        return i >= 0 ? Types[i] : c == 'y' ? typeof(Array) : c == 'z' ? typeof(object[]) : c == 'D' ? typeof(IDictionary) : typeof(object);
    }

    public static object Deserialize(MemoryStream s, byte c)
    {
        BinaryReader r = new BinaryReader(s);
        switch ((char)c)
        {
            case '\0': return null;
            case 'b': return r.ReadByte();
            case 'o': return r.ReadBoolean();
            case 'k': return r.ReadInt16();
            case 'i': return r.ReadInt32();
            case 'l': return r.ReadInt64();
            case 'f': return r.ReadSingle();
            case 'd': return r.ReadDouble();
            case 's': return Encoding.UTF8.GetString(r.ReadBytes(Length(r)));
            case 'x': return r.ReadBytes(Length(r));
            case 'y':
            {
                int n = Length(r);
                byte e = r.ReadByte();
                Array a = Array.CreateInstance(TypeOf(e), n);
                for (int i = 0; i < n; i++) a.SetValue(Deserialize(s, e), i);
                return a;
            }
            case 'z':
            {
                object[] a = new object[Length(r)];
                for (int i = 0; i < a.Length; i++) a[i] = Deserialize(s, r.ReadByte());
                return a;
            }
            case 'h':
            {
                int n = Length(r);
                Hashtable h = new Hashtable(n);
                for (int i = 0; i < n; i++) { object k = Deserialize(s, r.ReadByte()); h[k] = Deserialize(s, r.ReadByte()); }
                return h;
            }
            case 'D':
            {
                byte kc = r.ReadByte(), vc = r.ReadByte();
                IDictionary d = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(TypeOf(kc), TypeOf(vc)));
                int n = Length(r);
                for (int i = 0; i < n; i++) { object k = Deserialize(s, kc); d[k] = Deserialize(s, vc); }
                return d;
            }
        }
        throw new NotSupportedException("unexpected type in stream: " + c);
    }

    static int Length(BinaryReader r)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException("length " + n);
        return n;
    }
}

// The command line switches, read as the game's RecoveryBootstrap reads them.
static class RecoveryBootstrap
{
    static string[] argsCache;
    static string[] Args() { return argsCache ?? (argsCache = Environment.GetCommandLineArgs()); }

    public static string Argument(string name, string fallback)
    {
        string[] a = Args();
        for (int i = 0; i < a.Length - 1; i++) if (a[i] == name) return a[i + 1];
        return fallback;
    }

    public static bool Flag(string name) { return Array.IndexOf(Args(), name) >= 0; }
}
