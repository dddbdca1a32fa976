/*
 * Tests for the Chameleon wrappers against a NativeSkin that every test installs as Skin._extern.
 * Parallel runs are off because all tests share that static and one engine. The tests check that
 * Message reads fields and caches sub-messages, and that Stream pipelines unzip, hash and decrypt.
 * They also check that ReferencePool grows and hands out unique indices under concurrency.
 * Finally, they check that FreeFinal, Request, Socket and Shell each release their native handles
 * exactly once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Chameleon;
using Chameleon.Calls;
using Chameleon.Extra;
using Chameleon.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ChameleonTests {

  private static readonly NativeSkin engine = new NativeSkin();

  public ChameleonTests() {
    // Set again before every test because FreeFinal clears it, so the tests can run in any order.
    Skin._extern = engine;
  }

  /// <summary>
  /// Each field is appended using the ADD_FIELD index. Strings go through SetString, and an IntPtr
  /// is stored as a record-typed field. Any other value is cast to int, so a value of another type
  /// throws an InvalidCastException.
  /// </summary>
  private static IntPtr NewRecord(params (string name, object value)[] fields) {
    Skin.Value value = Skin.EMPTY;
    IntPtr record = engine.CreateRecord(Skin.EMPTY_TYPE, ref value, 0);
    foreach (var field in fields) {
      int index = Skin.ADD_FIELD;
      if (field.value is string text) {
        engine.SetString(record, field.name, ref index, text);
        continue;
      }
      bool held = field.value is IntPtr;
      value.p = held ? (IntPtr)field.value : Skin.NIL;
      if (!held) value.i = (int)field.value;
      engine.SetField(record, field.name, ref index, held ? Skin.RECORD_TYPE : Skin.INT32_TYPE, ref value);
    }
    return record;
  }

  private static string TempFile(byte[] data) {
    string file = Path.GetTempFileName();
    File.WriteAllBytes(file, data);
    return file;
  }

  [Fact]
  public void ConstantsPrintTheirNames() {
    Assert.Equal("SHA1", Skin.SHA1.ToString());
    Assert.Equal("AES", Skin.AES.ToString());
    Assert.Equal("DeviceModel", Skin.DeviceModel.ToString());
  }

  [Fact]
  public void MessageReadsFieldsAndCachesItsSubMessage() {
    IntPtr sub = NewRecord(("x", 7));
    IntPtr record = NewRecord(("n", 5), ("s", "text"), ("sub", sub));
    // The sub-record is deleted before the parent is read, so the later reads of "sub" show that
    // the parent does not depend on that handle.
    engine.DeleteRecord(sub);
    Message child;
    using (Message message = new Message(record)) {
      Assert.Equal(3, message.Count);
      List<Message.Pair> pairs = message.Cast<Message.Pair>().ToList();
      Assert.Equal(new[] { "n", "s", "sub" }, pairs.Select(p => p._name));
      Assert.Equal(5, pairs[0]._value);
      Assert.Equal("text", pairs[1]._value);
      Assert.Equal("text", message.GetString("s"));
      child = message.GetMessage("sub");
      // GetMessage returns one cached Message per field, and GetValue on that field's index
      // returns the same object.
      Assert.Same(child, message.GetMessage("sub"));
      Assert.Same(child, message.GetValue(2));
      Assert.Equal(7, child.GetValue(0));
      Assert.Contains("text", message.ToString());
      using (Message copy = new Message(message)) {
        Assert.Equal("text", copy.GetString("s"));
        Assert.Equal(7, copy.GetMessage("sub").GetValue(0));
      }
      Assert.Equal(3, message.Count);
    }
    // Disposing the parent also disposes the cached child, which then prints as null.
    Assert.Null(child.ToString());
  }

  [Theory]
  [InlineData(Skin.ZLIB_HEADER)]
  [InlineData(Skin.GZIP_HEADER)]
  public void StreamUnzipsAndHashesEitherStage(int header) {
    byte[] plain = Encoding.UTF8.GetBytes("zipped text é");
    MemoryStream packed = new MemoryStream();
    using (System.IO.Stream zip = header == Skin.ZLIB_HEADER ? new ZLibStream(packed, CompressionLevel.Optimal) : new GZipStream(packed, CompressionLevel.Optimal))
      zip.Write(plain, 0, plain.Length);
    string file = TempFile(packed.ToArray());
    // The position of Hash in the chain sets what it sees. Here Unzip comes first, so the SHA-256
    // covers the plain text.
    using (Chameleon.Services.Stream after = Chameleon.Services.Stream.FromFile(file).Unzip(header).Hash(Skin.SHA256)) {
      Assert.Equal(SHA256.HashData(plain), after.GetHash(Skin.SHA256));
      Assert.Equal("zipped text é", after.ToString());
    }
    // With Hash before Unzip, the MD5 covers the packed file bytes. An algorithm that was never
    // requested gives a null hash.
    using (Chameleon.Services.Stream before = Chameleon.Services.Stream.FromFile(file).Hash(Skin.MD5).Unzip(header)) {
      Assert.Equal("zipped text é", before.ToString());
      Assert.Equal(MD5.HashData(packed.ToArray()), before.GetHash(Skin.MD5));
      Assert.Null(before.GetHash(Skin.SHA256));
    }
  }

  [Fact]
  public void StreamDecryptsAesCbcAndReadsNullWithoutAFile() {
    byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
    byte[] iv = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
    Aes aes = Aes.Create();
    aes.Key = key;
    // Encrypting with .NET's AES-CBC and PKCS7 checks Decrypt against the standard library. The
    // key is bytes 1 to 16 and the IV is bytes 100 to 115.
    string file = TempFile(aes.EncryptCbc(Encoding.UTF8.GetBytes("secret text"), iv, PaddingMode.PKCS7));
    using (Chameleon.Services.Stream stream = Chameleon.Services.Stream.FromFile(file).Decrypt(Skin.AES, Skin.PKCS7, key, iv)) {
      Assert.Equal("secret text", stream.ToString());
      Assert.Null(stream.GetHash(Skin.SHA256));
    }
    using (Chameleon.Services.Stream missing = Chameleon.Services.Stream.FromFile(file + ".missing"))
      Assert.Null(missing.ToString());
  }

  [Fact]
  public void ReferencePoolGrowsPastOneArray() {
    ReferencePool pool = new ReferencePool(16, false);
    object[] items = Enumerable.Range(0, 20).Select(i => new object()).ToArray();
    Assert.Equal(Enumerable.Range(0, 20), items.Select(pool.AddRef));
    Assert.Equal(17, pool.FindRef(items[17]));
    Assert.Same(items[17], pool.GetRef(17));
    Assert.Same(items[3], pool.RemoveRef(3));
    Assert.Equal(-1, pool.FindRef(items[3]));
    // The index freed by RemoveRef(3) is the next one AddRef hands out.
    Assert.Equal(3, pool.AddRef(new object()));
    bool end = false;
    Assert.Null(pool.GetRef(29, ref end));
    Assert.False(end);
    pool.GetRef(30, ref end);
    Assert.True(end);
    ReferencePool shared = new ReferencePool(2, false);
    int[] indices = new int[4000];
    // With a size of 2 and 4000 parallel adds, every index from 0 to 3999 must come back exactly
    // once.
    System.Threading.Tasks.Parallel.For(0, indices.Length, i => indices[i] = shared.AddRef(new object()));
    Assert.Equal(Enumerable.Range(0, indices.Length), indices.OrderBy(i => i));
  }

  [Fact]
  public void FreeFinalReleasesLiveMessagesSoDisposeDeletesNothing() {
    IntPtr record = NewRecord(("n", 1));
    Message message = new Message(record);
    Message copy = new Message(message);
    Skin.FreeFinal();
    Assert.Null(Skin._extern);
    Skin._extern = engine;
    // FreeFinal has already deleted the record still held by both Messages, so deleting it again
    // throws. The Dispose calls that follow must therefore not delete it again.
    Assert.Throws<ArgumentException>(() => engine.DeleteRecord(record));
    message.Dispose();
    copy.Dispose();
  }

  [Fact]
  public void RequestAndSocketReleaseTheirHandlesOnce() {
    // UpdateAll is false with no feed, true while one exists, and false again after the Request's
    // single deletion.
    Assert.False(Request.UpdateAll());
    Request request = new Request() { _feed = engine.CreateFeed(Skin.HTTP_REQUEST, Skin.NIL, Skin.NIL, Skin.NIL) };
    Assert.True(Request.UpdateAll());
    request.Dispose();
    request.Dispose();
    Assert.False(Request.UpdateAll());
    Socket socket = new Socket() { _socket = engine.CreateSocket(Skin.NIL, new[] { Skin.TCP_SOCKET }) };
    socket.Dispose();
    socket.Dispose();
  }

  [Fact]
  public void ShellDisposeCleansWhatItsFinalizerTracks() {
    IntPtr record = NewRecord();
    Shell._finalizer.Alloc(record);
    new Shell().Dispose();
    // Disposing a Shell deletes whatever its finalizer tracks, which is shown by the second delete
    // throwing.
    Assert.Throws<ArgumentException>(() => engine.DeleteRecord(record));
  }
}
