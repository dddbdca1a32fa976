/*
 * Wraps a native message record as an enumerable set of named fields, reading values through
 * Skin._extern and turning nested message pointers into child Message objects. Children are kept
 * in a per-instance cache keyed by their native pointer, so repeated reads of the same sub-message
 * return one wrapper. Release disposes every cached child before deleting its own record. When a
 * static finalizer is set, each instance registers its record with it on construction, and on
 * release asks it whether to skip the native delete.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Chameleon.Calls {
  using Chameleon.Services;

  public class Message : IEnumerable, IDisposable {

    public struct Pair {
      public String _name;
      public Object _value;
    }

    /// <summary>
    /// Yields one Pair per field and rereads the count on every MoveNext, so fields added or
    /// removed during enumeration change where it stops.
    /// </summary>
    private class Enumerator : IEnumerator {

      private Message _message;
      /// <summary>
      /// Starts before the first field; Current is only meaningful after MoveNext has returned
      /// true.
      /// </summary>
      private int _index = -1;

      public Enumerator(Message message) {
        _message = message;
      }

      public virtual Object Current {
        get {
          return new Pair() { _name = _message.GetName(_index), _value = _message.GetValue(_index) };
        }
      }

      public virtual bool MoveNext() {
        return ++_index < _message.GetCount();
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
      // The copy's record pointer is passed as the seed value, so the native side builds a new
      // message record from it and the two instances do not share a record.
      Skin.Value value = Skin.EMPTY;
      value.p = copy._record;
      this._record = Skin._extern.CreateRecord(Skin.MESSAGE_TYPE, ref value, Skin.NO_PARSER);
      if (copy._cache != null) {
        List<IntPtr> keys = new List<IntPtr>(copy._cache.Keys);
        for (int I = 0; I < keys.Count; I++) {
          IntPtr key = keys[I];
          Object item = copy._cache[key];
          // Cache entries that are not messages are shared with the copy as they are.
          if (!(item is Message)) {
            if (this._cache == null) this._cache = new Dictionary<IntPtr, Object>();
            this._cache[key] = item;
            continue;
          }
          // Sub-messages are copied recursively. A copied child is kept only if it ended up with
          // its own cache; otherwise it is disposed at once, and a later read recreates it on
          // demand through CacheMessage.
          Message reset = new Message((Message)item);
          if (reset._cache != null) {
            if (this._cache == null) this._cache = new Dictionary<IntPtr, Object>();
            this._cache[key] = reset;
            continue;
          }
#pragma warning disable 0219
          // The using statement captures the object before the assignment, so the copy is still
          // disposed even though the local is cleared inside it.
          using (reset) reset = null;
        }
      }
      this.AllocFinalizer();
#pragma warning restore 0219
    }

    /// <summary>
    /// Takes over the given record, which Release deletes unless the finalizer says otherwise.
    /// </summary>
    public Message(IntPtr record) {
      this._record = record;
      this.AllocFinalizer();
    }

    ///////////////////// Message ////////////////////

    public static Skin.IFinalizer _finalizer = null;

    public virtual IEnumerator GetEnumerator() {
      return new Message.Enumerator(this);
    }

    public int Count {
      get {
        return this.GetCount();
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
      this._record = Skin.NIL;
    }

    /// <summary>
    /// The token returned by Alloc is stored so FreeFinalizer can hand the same object back to
    /// Free.
    /// </summary>
    private void AllocFinalizer() { // allocate finalizer
      if (_finalizer != null) {
        this._finalAlloc = _finalizer.Alloc(this._record);
      }
    }

    /// <summary>
    /// With no finalizer this reports false, which lets Release go on to delete the record.
    /// </summary>
    private bool FreeFinalizer() { // free finalizer
      bool success;
      if (_finalizer != null) {
        success = _finalizer.Free(this._finalAlloc);
      } else {
        success = false;
      }
      return success;
    }

    /// <summary>
    /// Returns null once the record has been released.
    /// </summary>
    public override string ToString() { // convert to string
      return this._record != Skin.NIL ? Skin._extern.GetString(this._record, null, Skin.DESCRIPTION_FIELD, Skin.STRING_TYPE, Skin.NO_PARSER) : null;
    }

    public int GetCount() { // number of fields
      return this.GetInt32(null, Skin.COUNT_FIELD);
    }

    public String GetName(int index) { // get name at index
      int type = Skin.NAME_TYPE;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, null, index, ref type, ref value);
      // The native call writes back a negative type that encodes the name length as -type - 1; for
      // example, a returned type of -6 reads 5 characters. A null pointer gives null.
      return value.p != Skin.NIL ? Marshal.PtrToStringAnsi(value.p, -type - 1) : null;
    }

    private int GetInt32(String name, int index) { // get int32 field value
      int type = Skin.INT32_TYPE;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      return value.i;
    }

    private String GetString(String name, int index) { // get string field value
      return Skin._extern.GetString(this._record, name, index, Skin.STRING_TYPE, Skin.NO_PARSER);
    }
 
    public String GetString(String name) { // get string field value
      return this.GetString(name, 0);
    }

    private Message GetMessage(String name, int index) { // get message field value
      int type = Skin.MESSAGE_TYPE;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      // The result comes from the cache, so two reads of the same field return the same Message
      // instance, which this message owns and disposes.
      return value != Skin.EMPTY ? (Message)this.CacheMessage(value) : null;
    }
 
    public Message GetMessage(String name) { // get message field value
      return this.GetMessage(name, 0);
    }
 
    public Message GetMessage(int index) { // get message field value
      return this.GetMessage(null, index);
    }

    private Object GetValue(String name, int index) { // get field value
      int type = Skin.GENERIC_TYPE;
      Skin.Value value = Skin.EMPTY;
      Skin._extern.GetField(this._record, name, index, ref type, ref value);
      Object item;
      // The native call replaces the requested generic type with the field's real type, and that
      // type selects the boxing below.
      switch (type) {
      case Skin.BOOL_TYPE:
        item = value.z;
        break;
      case Skin.BYTE_TYPE:
        item = value.b;
        break;
      case Skin.INT16_TYPE:
        item = value.s;
        break;
      case Skin.INT32_TYPE:
        item = value.i;
        break;
      case Skin.INT64_TYPE:
        item = value.l;
        break;
      case Skin.SINGLE_TYPE:
        item = value.f;
        break;
      case Skin.DOUBLE_TYPE:
        item = value.d;
        break;
      case Skin.POINTER_TYPE:
        // Pointer fields are wrapped as cached sub-messages.
        item = value.p != Skin.NIL ? this.CacheMessage(value) : null;
        break;
      case Skin.STRING_TYPE:
      case Skin.BYTES_TYPE:
        // A null string pointer gives an empty string rather than null, unlike the pointer case.
        item = value.p != Skin.NIL ? Marshal.PtrToStringAnsi(value.p) : "";
        break;
      default:
        // Other negative types are counted strings of length -type - 1; any remaining type gives
        // null.
        item = ((value.p != Skin.NIL) && (type < 0)) ? Marshal.PtrToStringAnsi(value.p, -type - 1) : null;
        break;
      }
      return item;
    }

    public Object GetValue(int index) { // get field value
      return this.GetValue(null, index);
    }

    /// <summary>
    /// Creates the dictionary on first use. The lookup key is the raw pointer, and a miss wraps a
    /// new POINTER_TYPE record built around the value.
    /// </summary>
    private Object CacheMessage(Skin.Value value) { // cache sub-message
      Object item = null;
      if (this._cache == null) {
        this._cache = new Dictionary<IntPtr, Object>();
      } else {
        if (this._cache.TryGetValue(value.p, out item)) return item;
      }
      item = new Message(Skin._extern.CreateRecord(Skin.POINTER_TYPE, ref value, Skin.NO_PARSER));
      this._cache[value.p] = item;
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
