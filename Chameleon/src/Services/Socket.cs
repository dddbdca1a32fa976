/*
 * Owns a native socket handle and deletes it on disposal, then hands its finalizer token back to
 * the static finalizer if one is set.
 */
using System;

namespace Chameleon.Services {
  using Chameleon.Calls;

  public class Socket : IDisposable {
    ///////////////////// Socket ////////////////////

    public IntPtr _socket;
    private object _finalAlloc;
    private Message _heartbeat;

    public static Skin.IFinalizer _finalizer = null;

    private void FreeFinalizer() { // free finalizer
      if (_finalizer != null) {
        _finalizer.Free(this._finalAlloc);
      }
    }

    private void Release() {
      if (this._socket != Skin.NIL) {
        Skin._extern.DeleteSocket(this._socket);
      }
      // Clearing the handle makes a second Release skip DeleteSocket.
      this._socket = Skin.NIL;
      this.FreeFinalizer();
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
