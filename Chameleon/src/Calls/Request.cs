/*
 * Request owns a native feed handle and, optionally, a message, a socket and a response. Release
 * frees each of them at most once. UpdateAll asks the native side to update every feed at once,
 * with no particular Request involved.
 */
using System;

namespace Chameleon.Calls {
  public class Request : IDisposable {

    ///////////////////// Request /////////////////////

    public static bool UpdateAll() { // update all
      // True when the native update returns 0.
      return Skin._extern.UpdateAllFeeds(0) == 0;
    }

    private Message _message;
    private Services.Socket _socket;
    private int _resume;
    private Message _response;
    public IntPtr _feed;
    private Func1<int, IntPtr>.Del _updater;

    ///////////////////// resource /////////////////////

    private void Release() {
      if (_feed != Skin.NIL) {
        Skin._extern.DeleteFeed(_feed);
      }
      // Resetting the handle to NIL makes a second Dispose skip DeleteFeed, so disposing twice
      // deletes the feed only once.
      _feed = Skin.NIL;
      if (_message != null) {
#pragma warning disable 0219
        // using disposes the object it captured, even though the field is cleared inside.
        using (_message) _message = null;
      }
      if (_socket != null) {
#pragma warning disable 0219
        using (_socket) _socket = null;
      }
      if (_response != null) {
#pragma warning disable 0219
        using (_response) _response = null;
      }
    }

    /// <summary>
    /// Only Dispose(true) frees anything; with false the call does nothing.
    /// </summary>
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
