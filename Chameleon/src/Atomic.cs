namespace Chameleon {
  public class Atomic {
    /// <summary>
    /// Compares by reference only, so an overloaded == or Equals on Typ is never used.
    /// </summary>
    public static bool Equals<Typ>(Typ result, Typ comparand) where Typ: class {
      return ReferenceEquals(result, comparand);
    }
  }
}
