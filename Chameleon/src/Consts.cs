/*
 * Wraps an integer constant id so it converts implicitly to int and prints through Skin.ToString.
 */
namespace Chameleon { // skin constants

  public struct Consts {
    public int _id;
    public Consts(int id) {
      this._id = id;
    }
    public static implicit operator int(Consts c) {
      return c._id;
    }
    public override string ToString() {
      return Skin.ToString(this._id);
    }
  }
}
