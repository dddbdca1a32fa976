using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Chameleon.Services {
  using Chameleon.Calls;

  /// <summary>
  /// Owns a native record. Unzip, Decrypt and Hash change this instance and return it for chaining.
  /// </summary>
  public class Stream : IDisposable {

    public IntPtr _record;

    public Stream() {
      Skin.Value value = Skin.EMPTY;
      this._record = Skin._extern.CreateRecord(5, ref value, 0);
    }

    private void Release() {
      if (this._record != Skin.NIL) {
        Skin._extern.DeleteRecord(this._record);
      }
      this._record = Skin.NIL;
    }

    public static Stream FromFile(String file) {
      Stream decoder = new Stream();
      int count = 1;
      Skin._extern.SetString(decoder._record, null, ref count, file);
      return decoder;
    }

    public override string ToString() { // convert to string
      string text = Skin._extern.GetString(this._record, null, -1, 14, 0);
      return text;
    }

    public void SetFlags(int flags) {
       int type = 4;
       Skin.Value value = Skin.EMPTY;
       value.i = flags;
       Skin._extern.SetField(this._record, null, ref type, 5, ref value);
    }
  
    /// <summary>
    /// Follows records linked at index -3, starting from this one. The first record that reports a
    /// nonzero size supplies the hash. A null-buffer call gets the size, then a second call fills
    /// the buffer. Returns null when no record has one.
    /// </summary>
    public byte[] GetHash(Consts chash) {
      byte[] data = null;
      IntPtr ptr = this._record;
      int size = 0;
      while (true) {
        Skin._extern.GetFields(ptr, Skin.USE_CONST, chash._id, 2, null, ref size);
        if (size != 0) {
          data = new byte[size];
          Skin._extern.GetFields(ptr, Skin.USE_CONST, chash._id, 2, data, ref size);
          if (ptr != this._record) {
            // Only records created during this walk are deleted, never this._record.
            Skin._extern.DeleteRecord(ptr);
          }
          break;
        }
        int type = 12;
        Skin.Value value = Skin.EMPTY;
        Skin._extern.GetField(ptr, null, -3, ref type, ref value);
        if (ptr != this._record) {
          Skin._extern.DeleteRecord(ptr);
        }
        if (value.p != Skin.NIL) {
          ptr = Skin._extern.CreateRecord(type, ref value, 0);
        } else {
          break;
        }
      }
      return data;
    }

    public void SetHash(Consts chash) {
      int index = (int)chash;
      Skin.Value value = Skin.EMPTY;
      value.i = 7;
      Skin._extern.SetField(this._record, Skin.USE_CONST, ref index, -2, ref value);
    }

    public void SetZip(int flags, int wbits, [MarshalAs(UnmanagedType.I1)] bool input) {
      // wbits goes in bits 8 and up: 15 gives 0xF00.
      flags |= wbits << 8;
      if (input) {
        // Bit 28 marks the input direction. Unzip and Decrypt pass false.
        flags |= 0x10000000;
      }
      this.SetFlags(flags);
    }

    /// <summary>
    /// key must be non-null; iv may be null. An unlisted cipher leaves the low bits 0. AES with
    /// PKCS7 on input gives 7 | 0x40 | 0x10000000 = 0x10000047.
    /// </summary>
    public void SetCrypto(Consts ccrypto, Consts cpadding, byte[] key, byte[] iv, [MarshalAs(UnmanagedType.I1)] bool input) {
      int flags = 0;
      if ((int)ccrypto == (int)Skin.DES) {
        flags |= 4;
      } else if ((int)ccrypto == (int)Skin.TripleDES) {
        flags |= 5;
      } else if ((int)ccrypto == (int)Skin.Blowfish) {
        flags |= 6;
      } else if ((int)ccrypto == (int)Skin.AES) {
        flags |= 7;
      }
      if ((int)cpadding == (int)Skin.PKCS7) {
        flags |= 0x40;
      }
      if (input) {
        flags |= 0x10000000;
      }
      this.SetFlags(flags);
      Skin._extern.SetFields(this._record, null, 9, 2, key, key.Length);
      if (iv != null) {
        Skin._extern.SetFields(this._record, null, 10, 2, iv, iv.Length);
      }
    }

    public Stream Unzip(int flags, int wbits) {
      // A new stage goes in front through NewChain and SwapObject, so this._record stays the
      // handle callers hold. The temporary handle is deleted after the swap.
      IntPtr ptr = this.NewChain();
      Skin._extern.SwapObject(ptr, this._record);
      Skin._extern.DeleteRecord(ptr);
      this.SetZip(flags, wbits, false);
      return this;
    }

    public Stream Unzip(int flags) {
      // The default window bits are 15.
      Stream stream = this.Unzip(flags, 15);
      return stream;
    }

    public Stream Hash(Consts chash) {
      // Adds no stage; it marks the current record.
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

    /// <summary>
    /// Creates an empty record that holds this record at index -3, the link GetHash follows.
    /// </summary>
    private IntPtr NewChain() {
      int index = -3;
      Skin.Value value = Skin.EMPTY;
      IntPtr ptr = Skin._extern.CreateRecord(0, ref value, 0);
      value.p = this._record;
      Skin._extern.SetField(ptr, null, ref index, 12, ref value);
      IntPtr result = ptr;
      return result;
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
