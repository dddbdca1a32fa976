/*
 * Builds a native stream record and configures it as a filter chain: a file source, zip or crypto
 * flags, and a hash. Unzip and Decrypt first wrap the current record through NewChain and
 * SwapObject, then write the new filter settings. Both return the same object so calls can be
 * chained. GetHash walks that chain through each record's DEFAULT_FIELD link until a record
 * reports a hash.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Chameleon.Services {
  using Chameleon.Calls;

  public class Stream : IDisposable {

    public IntPtr _record;

    public Stream() {
      Skin.Value value = Skin.EMPTY;
      this._record = Skin._extern.CreateRecord(5, ref value, Skin.NO_PARSER);
    }

    private void Release() {
      if (this._record != Skin.NIL) {
        Skin._extern.DeleteRecord(this._record);
      }
      this._record = Skin.NIL;
    }

    public static Stream FromFile(String file) {
      Stream decoder = new Stream();
      // The path goes into field 1 of the new record.
      int index = 1;
      Skin._extern.SetString(decoder._record, null, ref index, file);
      return decoder;
    }

    public override string ToString() { // convert to string
      return Skin._extern.GetString(this._record, null, Skin.DESCRIPTION_FIELD, Skin.STREAM_TYPE, Skin.NO_PARSER);
    }

    public void SetFlags(int flags) {
       // All filter settings share the int32 field at index 4, so each SetFlags call replaces the
       // previous flags.
       int index = 4;
       Skin.Value value = Skin.EMPTY;
       value.i = flags;
       Skin._extern.SetField(this._record, null, ref index, Skin.INT32_TYPE, ref value);
    }
  
    public byte[] GetHash(Consts chash) {
      byte[] data = null;
      IntPtr ptr = this._record;
      int size = 0;
      while (true) {
        // The first call passes no buffer and only learns the hash size; a nonzero size leads to
        // the second call, which fills the array.
        Skin._extern.GetFields(ptr, Skin.USE_CONST, chash._id, Skin.BYTE_TYPE, null, ref size);
        if (size != 0) {
          data = new byte[size];
          Skin._extern.GetFields(ptr, Skin.USE_CONST, chash._id, Skin.BYTE_TYPE, data, ref size);
          if (ptr != this._record) {
            Skin._extern.DeleteRecord(ptr);
          }
          break;
        }
        // With no hash here, the walk moves to the record linked at DEFAULT_FIELD. Temporary
        // records made for inner links are deleted, but this._record never is.
        int type = Skin.RECORD_TYPE;
        Skin.Value value = Skin.EMPTY;
        Skin._extern.GetField(ptr, null, Skin.DEFAULT_FIELD, ref type, ref value);
        if (ptr != this._record) {
          Skin._extern.DeleteRecord(ptr);
        }
        if (value.p != Skin.NIL) {
          ptr = Skin._extern.CreateRecord(type, ref value, Skin.NO_PARSER);
        } else {
          // Reaching a record without a link ends the walk with a null result.
          break;
        }
      }
      return data;
    }

    public void SetHash(Consts chash) {
      int index = chash;
      Skin.Value value = Skin.EMPTY;
      value.i = 7;
      Skin._extern.SetField(this._record, Skin.USE_CONST, ref index, -2, ref value);
    }

    public void SetZip(int flags, int wbits, [MarshalAs(UnmanagedType.I1)] bool input) {
      // The window bits go into bit 8 and above; for example, flags 0 with wbits 15 gives 15 << 8
      // = 3840.
      flags |= wbits << 8;
      if (input) {
        flags |= Skin.INPUT_FILTER;
      }
      this.SetFlags(flags);
    }

    public void SetCrypto(Consts ccrypto, Consts cpadding, byte[] key, byte[] iv, [MarshalAs(UnmanagedType.I1)] bool input) {
      int flags = 0;
      // An algorithm matching none of these leaves the low code at 0.
      if (ccrypto == Skin.DES) {
        flags |= 4;
      } else if (ccrypto == Skin.TripleDES) {
        flags |= 5;
      } else if (ccrypto == Skin.Blowfish) {
        flags |= 6;
      } else if (ccrypto == Skin.AES) {
        flags |= 7;
      }
      if (cpadding == Skin.PKCS7) {
        flags |= Skin.CRYPTO_PADDING;
      }
      if (input) {
        flags |= Skin.INPUT_FILTER;
      }
      this.SetFlags(flags);
      // The key goes into field 9 and must not be null; the IV goes into field 10 only when given.
      Skin._extern.SetFields(this._record, null, 9, Skin.BYTE_TYPE, key, key.Length);
      if (iv != null) {
        Skin._extern.SetFields(this._record, null, 10, Skin.BYTE_TYPE, iv, iv.Length);
      }
    }

    public Stream Unzip(int flags, int wbits) {
      // Before the swap, the new chain record points at the current record through DEFAULT_FIELD.
      // It is deleted right after the swap.
      IntPtr ptr = this.NewChain();
      Skin._extern.SwapObject(ptr, this._record);
      Skin._extern.DeleteRecord(ptr);
      this.SetZip(flags, wbits, false);
      return this;
    }

    public Stream Unzip(int flags) {
      // Defaults the window bits to 15.
      return this.Unzip(flags, 15);
    }

    public Stream Hash(Consts chash) {
      this.SetHash(chash);
      return this;
    }

    public Stream Decrypt(Consts ccrypto, Consts cpadding, byte[] key, byte[] iv) {
      IntPtr ptr = this.NewChain();
      Skin._extern.SwapObject(ptr, this._record);
      Skin._extern.DeleteRecord(ptr);
      this.SetCrypto(ccrypto, cpadding, key, iv, false);
      return this;
    }

    private IntPtr NewChain() {
      int index = Skin.DEFAULT_FIELD;
      Skin.Value value = Skin.EMPTY;
      IntPtr ptr = Skin._extern.CreateRecord(Skin.EMPTY_TYPE, ref value, Skin.NO_PARSER);
      value.p = this._record;
      Skin._extern.SetField(ptr, null, ref index, Skin.RECORD_TYPE, ref value);
      return ptr;
    }

    protected virtual void Dispose(bool free) {
      if (free) {
        Release();
      }
    }

    public void Dispose() {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
