namespace Chameleon { // skin constants

  /// <summary>
  /// Holds an int id that converts implicitly to int and prints through Skin.ToString.
  /// </summary>
  public struct Consts {
    public int _id;
    public Consts(int id) {
      this._id = id;
    }
    public static implicit operator int(Consts c) {
      int id = c._id;
      return id;
    }
    public override string ToString() {
      string text = Skin.ToString(this._id);
      return text;
    }
  }
}
