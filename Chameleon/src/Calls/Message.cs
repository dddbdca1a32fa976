using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Chameleon.Calls {
  using Chameleon.Services;

  /// <summary>
  /// Wraps one native record. Enumerating yields a Pair of name and value for each field index,
  /// from 0 to GetCount() - 1.
  /// </summary>
  public class Message : IEnumerable, IDisposable {

    public struct Pair {
      public String _name;
      public Object _value;
    }

    /// <summary>
    /// The index starts at -1, so the first MoveNext lands on field 0. GetCount() is read again on
    /// every MoveNext, so the end moves if the field count changes.
    /// </summary>
    private class Enumerator : IEnumerator {

      private Message _message;
      private int _index = -1;

      public Enumerator(Message message) {
        _message = message;
      }

      public virtual Object Current {
        get {
          // A new Pair is built on every read. Reading Current before the first MoveNext passes
          // index -1 to the native calls.
          Object item = new Pair() { _name = _message.GetName(_index), _value = _message.GetValue(_index) };
          return item;
        }
      }

      public virtual bool MoveNext() {
        bool result = ++_index < _message.GetCount();
        return result;
      }

      public virtual void Reset() {
        _index = -1;
      }
    }

    private IntPtr _record;
    private Object _finalAlloc;
    private Dictionary<IntPtr, Object> _cache;

    ///////////////////// Message ////////////////////

    public Message(Message copy) {
      Skin.Value value = Skin.EMPTY;
      value.p = copy._record;
      // The new record is created from the copy's handle, so the copy keeps and still owns its own
      // record.
      this._record = Skin._extern.CreateRecord(12, ref value, 0);
      if (copy._cache != null) {
        List<IntPtr> keys = new List<IntPtr>(copy._cache.Keys);
        for (int I = 0; I < keys.Count; I++) {
          IntPtr key = keys[I];
          Object item = copy._cache[key];
          // Cached values that are not messages are shared by reference, not copied.
          if (!(item is Message)) {
            if (this._cache == null) this._cache = new Dictionary<IntPtr, Object>();
            this._cache[keys[I]] = copy._cache[keys[I]];
            continue;
          }
          // Sub-messages are copied recursively. A copy is kept only when its own cache is
          // non-null; otherwise it is disposed at once.
          Message reset = new Message((Message)copy._cache[keys[I]]);
          if (reset._cache != null) {
            if (this._cache == null) this._cache = new Dictionary<IntPtr, Object>();
            this._cache[keys[I]] = reset;
            continue;
          }
#pragma warning disable 0219
          // using keeps the object it was given, so the copy is still disposed even though the
          // variable is set to null inside.
          using (reset) reset = null;
        }
      }
      // Registered only after the cache is built, with the handle created above.
      this.AllocFinalizer();
#pragma warning restore 0219
    }

    /// <summary>
    /// Takes ownership of record: Release deletes it unless the finalizer reports true.
    /// </summary>
    public Message(IntPtr record) {
      this._record = record;
      this.AllocFinalizer();
    }

    ///////////////////// Message ////////////////////

    public static Skin.IFinalizer _finalizer = null;

    public virtual IEnumerator GetEnumerator() {
      IEnumerator list = new Message.Enumerator(this);
      return list;
    }

    public int Count {
      get {
        int result = this.GetCount();
        return result;
      }
    }

    /// <summary>
    /// A true result from the finalizer returns early, leaving the native record neither deleted
    /// nor cleared. Otherwise the cached sub-messages are disposed first. With no finalizer set, the
    /// record is always deleted.
    /// </summary>
    private void Release() {
      if (this.FreeFinalizer())
        return;
      if (this._cache != null) {
        foreach (Object item in this._cache.Values)
          if (item is Message) ((Message)item).Dispose();
      }
      if (this._record != Skin.NIL) {
        Skin._extern.DeleteRecord(this._record);
      }
      // Reset to NIL so a second Dispose skips DeleteRecord.
      this._record = Skin.NIL;
    }

    /// <summary>
    /// _finalizer is static and shared by every Message. When it is null, nothing is tracked.
    /// </summary>
    private void AllocFinalizer() { // allocate finalizer
      if (_finalizer != null) {
        this._finalAlloc = _finalizer.Alloc(this._record);
      }
    }

    private bool FreeFinalizer() { // free finalizer
      bool success;
      if (_finalizer != null) {
        success = _finalizer.Free(this._finalAlloc);
      } else {
        success = false;
      }
      return success;
    }

    public override string ToString() { // convert to string
      string text = this._record != Skin.NIL ? Skin._extern.GetString(this._record, null, -1, 10, 0) : null;
      return text;
    }

    public int GetCount() { // number of fields
      // The field count is read as an int32 at index -4 with no name.
      int result = this.GetInt32(null, -4);
      return result;
    }

    public String GetName(int index) { // get name at index
      int type = -2;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, null, index, ref type, ref value);
      // The call writes back a negative type that carries the length: a returned type of -6 gives
      // -(-6) - 1 = 5 ANSI chars.
      String text = value.p != Skin.NIL ? Marshal.PtrToStringAnsi(value.p, -type - 1) : null;
      return text;
    }

    private int GetInt32(String name, int index) { // get int32 field value
      int type = 5;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      int result = value.i;
      return result;
    }

    private String GetString(String name, int index) { // get string field value
      String text = Skin._extern.GetString(this._record, name, index, 10, 0);
      return text;
    }
 
    public String GetString(String name) { // get string field value
      String result = this.GetString(name, 0);
      return result;
    }

    private Message GetMessage(String name, int index) { // get message field value
      int type = 12;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      // The whole Value is compared with EMPTY. Non-empty results go through the cache, so
      // repeated reads return the same Message instance.
      Message result = value != Skin.EMPTY ? (Message)this.CacheMessage(value) : null;
      return result;
    }
 
    public Message GetMessage(String name) { // get message field value
      Message result = this.GetMessage(name, 0);
      return result;
    }
 
    public Message GetMessage(int index) { // get message field value
      Message result = this.GetMessage(null, index);
      return result;
    }

    /// <summary>
    /// Type -1 asks for whatever the field holds. The returned type code chooses the boxed CLR
    /// value; positive codes not listed yield null.
    /// </summary>
    private Object GetValue(String name, int index) { // get field value
      int type = -1;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      Object item;
      switch (type) {
      case 1:
        item = value.z;
        break;
      case 2:
        item = value.b;
        break;
      case 4:
        item = value.s;
        break;
      case 5:
        item = value.i;
        break;
      case 6:
        item = value.l;
        break;
      case 7:
        item = value.f;
        break;
      case 8:
        item = value.d;
        break;
      case 9:
        item = value.p != Skin.NIL ? this.CacheMessage(value) : null;
        break;
      case 10:
      case 11:
        // A null pointer gives "" here, not null.
        item = value.p != Skin.NIL ? Marshal.PtrToStringAnsi(value.p) : "";
        break;
      default:
        // A negative type means ANSI text of length -type - 1, the same rule as GetName.
        item = ((value.p != Skin.NIL) && (type < 0)) ? Marshal.PtrToStringAnsi(value.p, -type - 1) : null;
        break;
      }
      return item;
    }

    public Object GetValue(int index) { // get field value
      Object result = this.GetValue(null, index);
      return result;
    }

    /// <summary>
    /// Keyed by native pointer. Cached sub-messages are held by this Message, and later reads of
    /// that pointer return the stored object.
    /// </summary>
    private Object CacheMessage(Skin.Value value) { // cache sub-message
      Object item = null;
      if (this._cache == null) {
        this._cache = new Dictionary<IntPtr, Object>();
      } else {
        IntPtr ptr = value.p;
        if (this._cache.TryGetValue(ptr, out item)) return item;
      }
      item = new Message(Skin._extern.CreateRecord(9, ref value, 0));
      IntPtr key = value.p;
      this._cache[key] = item;
      return item;
    }

    protected virtual void Dispose(bool free) {
      if (free) {
        this.Release();
      }
    }
    
    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
