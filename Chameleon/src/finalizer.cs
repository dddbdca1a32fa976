/*
 * Supplies a finalizer that tracks registered objects in a ReferencePool and can release all of
 * them at once with Clean. The pool stores references in fixed-size arrays whose last slot links
 * to the next array, so indices keep counting across arrays. AddRef claims slots with
 * compare-and-swap, so several threads can add at the same time.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

namespace Chameleon {

  internal class FinalCleaner : Skin.IFinalizer {

    private ReferencePool _pool;

    public FinalCleaner() {
      this._pool = new ReferencePool(16, false);
    }

    /// <summary>
    /// Returns the object itself as the token, or the stored entry if the same reference is already
    /// pooled.
    /// </summary>
    public virtual Object Alloc(Object disposable) {
      int index = this._pool.FindRef(disposable);
      Object alloc;
      if (index < 0) {
        this._pool.AddRef(disposable);
        alloc = disposable;
      } else {
        alloc = this._pool.GetRef(index);
      }
      return alloc;
    }

    /// <summary>
    /// A token that is not in the pool returns true, which Message.Release treats as a reason to
    /// skip deleting. So after a first Release has removed the token, a second Release of the same
    /// message deletes nothing.
    /// </summary>
    public virtual bool Free(Object alloc) {
      int index = this._pool.FindRef(alloc);
      if (index < 0) {
        return true;
      }
      this._pool.RemoveRef(index);
      return false;
    }

    /// <summary>
    /// Walks global indices until GetRef reports the end. Each item must be a boxed IntPtr, such as
    /// the record Message registers, and is passed to SwapObject with NIL before its slot is freed.
    /// </summary>
    public virtual void Clean() {
      for (int I = 0; ; I++) {
        bool end = false;
        Object item = this._pool.GetRef(I, ref end);
        if (end) break;
        if (item == null) continue;
        Skin._extern.SwapObject((IntPtr)item, Skin.NIL);
        this._pool.RemoveRef(I);
      }
    }
  }

  public class ReferencePool {

    protected class Link {
      public Object _reference;
      public Link() {}

      public void Delete() {
        this._reference = null;
      }
    }

    /// <summary>
    /// Each array has Length - 1 usable slots, and its last slot holds a Link whose reference is
    /// the next array. With the 16 used by FinalCleaner, index 20 lives in the second array at slot
    /// 5.
    /// </summary>
    protected Link[] _chain;

    public ReferencePool(int size, [MarshalAs(UnmanagedType.I1)] bool noZero) {
      this._chain = this.NewChain(size);
      // Occupying slot 0 means AddRef never hands out index 0.
      if (noZero) {
        this._chain[0] = new Link();
      }
    }

    protected Link[] NewChain(int size) {
      Link[] chain = new Link[size];
      for (int I = 0; I < size; I++) chain[I] = null;
      return chain;
    }

    /// <summary>
    /// Identity hooks that subclasses can override to wrap what is stored.
    /// </summary>
    protected virtual Object Ref(Object @ref) {
      return @ref;
    }
    protected virtual Object Deref(Object @ref) {
      return @ref;
    }

    /// <summary>
    /// Step used when probing for a free slot in AddRef.
    /// </summary>
    protected virtual int Next(Link[] chain, int index) {
      return index + 1;
    }

    public Object GetRef(int index, ref bool end) {
      int size = this._chain.Length - 1;
      Link[] next = this._chain;

      // Past the last allocated array, end is set and null is returned.
      while (index >= size) {
        Link item = next[size];
        if (item == null) {
          end = true;
          return null;
        }
        next = (Link[])item._reference;
        index -= size;
      }
      Link link = next[index];
      return (link != null) ? this.Deref(link._reference) : null;
    }
    public Object GetRef(int index) {
      bool end = false;
      return this.GetRef(index, ref end);
    }

    public int FindRef(Object @ref) {
      int acc = 0;
      int size = this._chain.Length - 1;
      Link[] next = this._chain;
      while (true) {
        int I;
        for (I = 0; I < size; I++) {
          Link link = next[I];
          // Entries are compared by reference through object ==.
          if (link != null ? this.Deref(link._reference) == @ref : false) {
            return acc+I;
          }
        }
        Link last = next[I];
        if (last == null) break;
        next = (Link[])last._reference;
        if (next == null) break;
        // acc grows by the usable slot count of each array, matching the index arithmetic in
        // GetRef.
        acc += I;
      }
      return -1;
    }

    public int AddRef(Object @ref) {
      int acc = 0;
      int size = this._chain.Length - 1;
      Link[] next = this._chain;
      Link entry = new Link();
      entry._reference = this.Ref(@ref);
      while (true) {
        int I = 0;
        // CompareExchange places the entry only into an empty slot. A non-null previous value
        // means another thread holds that slot, so probing moves on.
        while (I < size && !Atomic.Equals(Interlocked.CompareExchange(ref next[I], entry, null), null))
          I = this.Next(next, I);
        if (I < size) {
          return acc+I;
        }
        if (next[I] != null) {
          Link[] chain;
          // Another thread installed the link but may not yet have set its array, so this spins
          // until the array appears.
          do chain = (Link[])Volatile.Read(ref next[I]._reference); while (chain == null);
          next = chain;
        } else {
          Link link = new Link();
          // The thread that wins this swap creates the next array, of the same length, and
          // publishes it; a losing thread discards its link and waits for the winner's array.
          if (Atomic.Equals(Interlocked.CompareExchange(ref next[I], link, null), null)) {
            next = this.NewChain(size+1);
            link._reference = next;
          } else {
            link.Delete();
            Link[] chain;
            do chain = (Link[])Volatile.Read(ref next[I]._reference); while (chain == null);
            next = chain;
          }
        }
        acc += I;
      }
    }

    public Object RemoveRef(int index) {
      int size = this._chain.Length - 1;
      Link[] next = this._chain;
      while (index >= size) {
        next = (Link[])next[size]._reference;
        index -= size;
      }
      Link link = next[index];
      // An empty slot gives null; otherwise the slot is cleared and the dereferenced object is
      // returned.
      if (link == null) return null;
      Object result = this.Deref(link._reference);
      next[index] = null;
      link.Delete();
      return result;
    }
  }
}
