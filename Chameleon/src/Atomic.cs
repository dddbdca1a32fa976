namespace Chameleon {
  public class Atomic {
    /// <summary>
    /// Compares by reference only, so an overloaded == or Equals on T is never used.
    /// </summary>
    public static bool Equals<T>(T result, T comparand) where T: class {
      return ReferenceEquals(result, comparand);
    }
  }
}
