// Stand-in for the native networking engine behind Chameleon.Skin: a managed binding that a caller
// hands to Skin._extern, as each platform's binding would. Records, streams, sockets and feeds live
// in managed memory; compression, ciphers and digests are handed to .NET, BouncyCastle and
// System.IO.Hashing. Members that the project never calls throw NotSupportedException.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Chameleon {

  public class NativeSkin : Skin {

    private class Field {
      public string _name;
      public int _type;
      public object _value; // long bits, string, byte[] or Record
    }

    private class Record {
      public IntPtr _pointer;
      public int _refs;
      public int _hash;
      public List<Field> _fields = new List<Field>();
      public Dictionary<int, Field> _specials = new Dictionary<int, Field>();
    }

    private long _next = 0x1000;
    private Dictionary<IntPtr, Record> _handles = new Dictionary<IntPtr, Record>();
    private Dictionary<IntPtr, Record> _pointers = new Dictionary<IntPtr, Record>();
    private HashSet<IntPtr> _sockets = new HashSet<IntPtr>();
    private HashSet<IntPtr> _feeds = new HashSet<IntPtr>();
    private IntPtr _text;

    ///////////////////// handles ////////////////////

    private IntPtr NewHandle(Record record) { // hand out a handle to a record
      IntPtr handle = (IntPtr)this._next++;
      record._refs++;
      this._handles[handle] = record;
      return handle;
    }

    private Record Find(IntPtr ptr) { // record of a handle or pointer
      Record record;
      if (this._handles.TryGetValue(ptr, out record) || this._pointers.TryGetValue(ptr, out record))
        return record;
      throw new ArgumentException("no live record at " + ptr);
    }

    private void Release(Record record) { // drop one holder of a record
      if (--record._refs > 0) return;
      this._pointers.Remove(record._pointer);
      foreach (Field field in this.AllFields(record))
        if (field._value is Record held) this.Release(held);
    }

    private IEnumerable<Field> AllFields(Record record) { // numbered and special fields
      foreach (Field field in record._fields) yield return field;
      foreach (Field field in record._specials.Values) yield return field;
    }

    public override IntPtr CreateRecord(int type, ref Value source, int parserClass) {
      if ((type == POINTER_TYPE || type == RECORD_TYPE) && source.p != NIL)
        return this.NewHandle(this.Find(source.p));
      Record record = new Record() { _pointer = (IntPtr)this._next++ };
      this._pointers[record._pointer] = record;
      return this.NewHandle(record);
    }

    public override void DeleteRecord(IntPtr record) {
      Record held;
      if (!this._handles.Remove(record, out held))
        throw new ArgumentException("no live handle " + record);
      this.Release(held);
    }

    public override void SwapObject(IntPtr @object, IntPtr other) {
      if (other == NIL) {
        this.DeleteRecord(@object);
        return;
      }
      Record first = this.Find(@object);
      this._handles[@object] = this.Find(other);
      this._handles[other] = first;
    }

    ///////////////////// fields ////////////////////

    private Field Lookup(Record record, string name, int index, bool create) { // field by name or index
      Field field = null;
      if (name != null) {
        field = record._fields.Find(f => f._name == name);
        if (field == null && create) record._fields.Add(field = new Field() { _name = name });
      } else if (index >= 0) {
        while (create && record._fields.Count <= index) record._fields.Add(new Field());
        field = index < record._fields.Count ? record._fields[index] : null;
      } else if (!record._specials.TryGetValue(index, out field) && create) {
        record._specials[index] = field = new Field();
      }
      return field;
    }

    private void Store(IntPtr ptr, string name, ref int index, int type, object value) { // write a field
      Record record = this.Find(ptr);
      Field field;
      if (index == ADD_FIELD) {
        record._fields.Add(field = new Field() { _name = name });
      } else {
        field = this.Lookup(record, name, index, true);
      }
      if (field._value is Record old) this.Release(old);
      if (value is Record held) held._refs++;
      field._type = type;
      field._value = value;
      int position = record._fields.IndexOf(field);
      if (position >= 0) index = position;
    }

    private IntPtr Text(byte[] bytes) { // NUL-ended copy, readable until the next call
      Marshal.FreeHGlobal(this._text);
      this._text = Marshal.AllocHGlobal(bytes.Length + 1);
      Marshal.Copy(bytes, 0, this._text, bytes.Length);
      Marshal.WriteByte(this._text, bytes.Length, 0);
      return this._text;
    }

    public override void GetField(IntPtr record, string name, int index, ref int type, ref Value value) {
      Field field;
      if (record == NIL && name == USE_CONST) {
        field = new Field() { _type = STRING_TYPE };
        foreach (FieldInfo info in typeof(Skin).GetFields(BindingFlags.Public | BindingFlags.Static))
          if (info.FieldType == typeof(Consts) && ((Consts)info.GetValue(null))._id == index)
            field._value = info.Name;
      } else if (name == null && index == COUNT_FIELD) {
        field = new Field() { _type = INT32_TYPE, _value = (long)this.Find(record)._fields.Count };
      } else {
        field = this.Lookup(this.Find(record), name, index, false);
        if (field != null && type == NAME_TYPE) field = new Field() { _type = STRING_TYPE, _value = field._name };
      }
      object held = field != null ? field._value : null;
      value = EMPTY;
      if (held == null) {
        type = EMPTY_TYPE;
      } else if (held is Record sub) {
        value.p = sub._pointer;
        type = POINTER_TYPE;
      } else if (held is long bits) {
        value._value = bits;
        type = field._type;
      } else {
        // Text goes out NUL-ended; a generic read keeps the held type, others get -(length+1).
        byte[] bytes = held as byte[] ?? Encoding.UTF8.GetBytes((string)held);
        value.p = this.Text(bytes);
        type = type == GENERIC_TYPE ? field._type : -(bytes.Length + 1);
      }
    }

    public override void SetField(IntPtr record, string name, ref int index, int type, ref Value value) {
      if (name == USE_CONST) {
        this.Find(record)._hash = index;
        return;
      }
      this.Store(record, name, ref index, type, type == RECORD_TYPE ? this.Find(value.p) : (object)value._value);
    }

    public override void SetString(IntPtr record, string name, ref int index, string value) {
      this.Store(record, name, ref index, STRING_TYPE, value);
    }

    public override string GetString(IntPtr record, string name, int index, int type, int parserClass) {
      Record held = this.Find(record);
      if (type == STREAM_TYPE) {
        byte[] data = this.Output(held);
        return data != null ? Encoding.UTF8.GetString(data) : null;
      }
      if (name == null && index == DESCRIPTION_FIELD) return this.Describe(held);
      Field field = this.Lookup(held, name, index, false);
      return field != null ? this.Describe(field) : null;
    }

    private string Describe(Record record) { // whole record as text
      List<string> items = new List<string>();
      foreach (Field field in record._fields)
        items.Add((field._name != null ? field._name + "=" : "") + this.Describe(field));
      return "{" + string.Join(", ", items) + "}";
    }

    private string Describe(Field field) { // one field as text
      Value value = EMPTY;
      switch (field._value) {
      case Record held: return this.Describe(held);
      case byte[] bytes: return Encoding.UTF8.GetString(bytes);
      case long bits: value._value = bits; break;
      default: return (string)field._value;
      }
      switch (field._type) {
      case BOOL_TYPE: return value.z ? "true" : "false";
      case BYTE_TYPE: return value.b.ToString(CultureInfo.InvariantCulture);
      case INT16_TYPE: return value.s.ToString(CultureInfo.InvariantCulture);
      case INT32_TYPE: return value.i.ToString(CultureInfo.InvariantCulture);
      case SINGLE_TYPE: return value.f.ToString(CultureInfo.InvariantCulture);
      case DOUBLE_TYPE: return value.d.ToString(CultureInfo.InvariantCulture);
      default: return value.l.ToString(CultureInfo.InvariantCulture);
      }
    }

    public override void GetFields(IntPtr record, string name, int index, int type, Object values, ref int count) {
      Record held = this.Find(record);
      byte[] data;
      if (name == USE_CONST) {
        data = held._hash == index ? Digest(index, this.Output(held)) : null;
      } else {
        Field field = this.Lookup(held, name, index, false);
        data = field != null ? field._value as byte[] : null;
      }
      count = data != null ? data.Length : 0;
      if (data != null && values is byte[] target)
        Array.Copy(data, target, Math.Min(data.Length, target.Length));
    }

    public override void SetFields(IntPtr record, string name, int index, int type, Object values, int count) {
      byte[] data = new byte[count];
      Array.Copy((byte[])values, data, count);
      this.Store(record, name, ref index, BYTES_TYPE, data);
    }

    ///////////////////// streams ////////////////////

    private byte[] Output(Record record) { // the data that a stream record puts out
      Field link = this.Lookup(record, null, DEFAULT_FIELD, false);
      byte[] data;
      if (link != null && link._value is Record inner) {
        data = this.Output(inner);
      } else {
        Field path = this.Lookup(record, null, 1, false);
        string file = path != null ? path._value as string : null;
        data = file != null && File.Exists(file) ? File.ReadAllBytes(file) : null;
      }
      Field flags = this.Lookup(record, null, 4, false);
      if (data == null || flags == null || !(flags._value is long bits)) return data;
      int mode = (int)bits;
      bool input = (mode & INPUT_FILTER) != 0;
      if ((mode & 0xF00) != 0) return Zip(mode, input, data);
      if ((mode & 0xF) >= 4) {
        Field key = this.Lookup(record, null, 9, false);
        Field iv = this.Lookup(record, null, 10, false);
        return Crypt(mode, input, (byte[])key._value, iv != null ? (byte[])iv._value : null, data);
      }
      return data;
    }

    private static byte[] Zip(int mode, bool input, byte[] data) { // inflate, or deflate on input
      MemoryStream output = new MemoryStream();
      System.IO.Stream source = input ? output : new MemoryStream(data);
      CompressionMode direction = input ? CompressionMode.Compress : CompressionMode.Decompress;
      System.IO.Stream filter = (mode & ZLIB_HEADER) != 0 ? new ZLibStream(source, direction, true)
        : (mode & GZIP_HEADER) != 0 ? new GZipStream(source, direction, true)
        : (System.IO.Stream)new DeflateStream(source, direction, true);
      using (filter) {
        if (input) filter.Write(data, 0, data.Length); else filter.CopyTo(output);
      }
      return output.ToArray();
    }

    private static byte[] Crypt(int mode, bool input, byte[] key, byte[] iv, byte[] data) { // decrypt, or encrypt on input
      bool padding = (mode & CRYPTO_PADDING) != 0;
      if ((mode & 0xF) == 6) {
        IBufferedCipher cipher = CipherUtilities.GetCipher("Blowfish/" + (iv != null ? "CBC" : "ECB") + (padding ? "/PKCS7Padding" : "/NoPadding"));
        ICipherParameters parameters = new KeyParameter(key);
        cipher.Init(input, iv != null ? new ParametersWithIV(parameters, iv) : parameters);
        return cipher.DoFinal(data);
      }
      using (SymmetricAlgorithm algorithm = (mode & 0xF) == 4 ? System.Security.Cryptography.DES.Create()
          : (mode & 0xF) == 5 ? System.Security.Cryptography.TripleDES.Create() : (SymmetricAlgorithm)Aes.Create()) {
        algorithm.Key = key;
        PaddingMode pad = padding ? PaddingMode.PKCS7 : PaddingMode.None;
        if (iv != null)
          return input ? algorithm.EncryptCbc(data, iv, pad) : algorithm.DecryptCbc(data, iv, pad);
        return input ? algorithm.EncryptEcb(data, pad) : algorithm.DecryptEcb(data, pad);
      }
    }

    private static byte[] Digest(int id, byte[] data) { // CRC32, MD5, SHA1 or SHA256 of data
      if (data == null) return null;
      if (id == CRC32) {
        byte[] crc = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, System.IO.Hashing.Crc32.HashToUInt32(data));
        return crc;
      }
      return id == MD5 ? System.Security.Cryptography.MD5.HashData(data)
        : id == SHA1 ? System.Security.Cryptography.SHA1.HashData(data)
        : id == SHA256 ? System.Security.Cryptography.SHA256.HashData(data) : null;
    }

    ///////////////////// sockets and feeds ////////////////////

    private IntPtr Open(HashSet<IntPtr> live) { // hand out a new live handle
      IntPtr handle = (IntPtr)this._next++;
      live.Add(handle);
      return handle;
    }

    public override IntPtr CreateSocket(IntPtr socket, int[] socketClasses) {
      return this.Open(this._sockets);
    }

    public override void DeleteSocket(IntPtr socket) {
      if (!this._sockets.Remove(socket)) throw new ArgumentException("no live socket " + socket);
    }

    public override IntPtr CreateFeed(int feedClass, IntPtr feed, IntPtr message, IntPtr socket) {
      return this.Open(this._feeds);
    }

    public override void DeleteFeed(IntPtr feed) {
      if (!this._feeds.Remove(feed)) throw new ArgumentException("no live feed " + feed);
    }

    public override int UpdateAllFeeds(int tid) {
      return this._feeds.Count == 0 ? ERROR_EMPTY : ERROR_NONE;
    }

    ///////////////////// not called by the project ////////////////////

    public override void MapConstants(int[] indices, string[] constants) { throw new NotSupportedException(); }
    public override string DumpLog() { throw new NotSupportedException(); }
    public override int ArchiveLog(string log, IntPtr @object) { throw new NotSupportedException(); }
    public override int EqualObject(IntPtr @object, IntPtr[] others) { throw new NotSupportedException(); }
    public override int TimeObject(IntPtr @object, int slot, int elapsed) { throw new NotSupportedException(); }
    public override int LockObject(IntPtr @object, int slot, bool release) { throw new NotSupportedException(); }
    public override IBuffer CreateBuffer(int offset, int length, int flags, byte[] bytes) { throw new NotSupportedException(); }
    public override void DeleteBuffer(IBuffer buffer) { throw new NotSupportedException(); }
    public override int ReadStream(IntPtr stream, IBuffer buffer) { throw new NotSupportedException(); }
    public override int WriteStream(IntPtr stream, IBuffer buffer) { throw new NotSupportedException(); }
    public override int CopyStream(IntPtr source, IntPtr destination, bool full) { throw new NotSupportedException(); }
    public override int LoadRecord(IntPtr record, IntPtr stream, int parserClass) { throw new NotSupportedException(); }
    public override int SaveRecord(IntPtr record, IntPtr stream, int parserClass) { throw new NotSupportedException(); }
    public override int ClearAllFiles(string path) { throw new NotSupportedException(); }
    public override IntPtr CreateRecord(string source, int parserClass) { throw new NotSupportedException(); }
    public override void SwapRecord(IntPtr record, IntPtr other) { throw new NotSupportedException(); }
    public override void MoveField(IntPtr record, string name, ref int index, IntPtr target, bool adding) { throw new NotSupportedException(); }
    public override void MoveAllFields(IntPtr record, IntPtr target, string[] names, Consts[] aliases) { throw new NotSupportedException(); }
    public override void CollectEnvironment(IntPtr record, Consts[] factors, string[] keys) { throw new NotSupportedException(); }
    public override void OverrideEnvironment(IntPtr record, Consts factor, string key) { throw new NotSupportedException(); }
    public override int LoadShell(IntPtr record, int[] pointers, ref int flags) { throw new NotSupportedException(); }
    public override int ClearShell(IntPtr record, int pointer, int flags) { throw new NotSupportedException(); }
    public override int InvokeShell(IntPtr record, int[] pointers, ref int flags) { throw new NotSupportedException(); }
    public override int ConnectSocket(IntPtr socket, IntPtr options) { throw new NotSupportedException(); }
    public override int CloseSocket(IntPtr socket) { throw new NotSupportedException(); }
    public override int SendSocket(IntPtr socket, IntPtr record) { throw new NotSupportedException(); }
    public override int ReceiveSocket(IntPtr socket, IntPtr record) { throw new NotSupportedException(); }
    public override int KeepAlive(IntPtr socket, IntPtr heartbeat) { throw new NotSupportedException(); }
    public override int RegisterFeed(int feedClass, Func1<int, IntPtr>.Del updater) { throw new NotSupportedException(); }
    public override void CopyFeedMessage(IntPtr feed, ref IntPtr message, ref IntPtr socket) { throw new NotSupportedException(); }
    public override void ReplyFeed(IntPtr feed, IntPtr reply) { throw new NotSupportedException(); }
    public override int StartFeed(IntPtr feed, IntPtr reply) { throw new NotSupportedException(); }
    public override int WatchReply(IntPtr feed, Func1<int, IntPtr>.Del watcher) { throw new NotSupportedException(); }
    public override int ResumeFeed(IntPtr feed, Func1<int, IntPtr>.Del updater) { throw new NotSupportedException(); }
    public override int UpdateAllFeeds(int tid, ref IntPtr[] updates, ref IntPtr[] contexts) { throw new NotSupportedException(); }
    public override void ClearAllFeeds() { throw new NotSupportedException(); }
  }
}
