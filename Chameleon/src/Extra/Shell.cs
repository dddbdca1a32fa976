/*
 * Holds bit flags for language and member kinds plus a stack message. On disposal it cleans the
 * static finalizer's pool before disposing that stack.
 */
using System;

namespace Chameleon.Extra {
  using Chameleon.Calls;

  public class Shell : IDisposable {
    public const int C = 0;
    public const int CSHARP = 1;
    public const int OBJC = 2;
    public const int JAVA = 3;
    /// <summary>
    /// Member kinds sit from bit 4 up, and language ids in the low bits; PROPERTY, 12&lt;&lt;4 =
    /// 192, is FIELD (64) and METHOD (128) together.
    /// </summary>
    public const int CLASS = (1<<4);
    public const int OBJECT = (2<<4);
    public const int FIELD = (4<<4);
    public const int METHOD = (8<<4);
    public const int PROPERTY = (12<<4);
    public const int CALLBACK = (16<<4);

    private int _flags;
    private Message _stack;
    private Skin.IFinalizer _garbages;

    public static Skin.IFinalizer _finalizer = null;

    private void Release() {
      _finalizer.Clean();
#pragma warning disable 0219
      // The using statement disposes the message held on entry even though the field is cleared
      // inside it; a null stack is skipped.
      using (this._stack) this._stack = null;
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
#pragma warning restore 0219
  }
}
