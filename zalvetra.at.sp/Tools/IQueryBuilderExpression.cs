/*
 * Contract for a query expression that renders itself as a string and reports whether it is empty.
 */
namespace zalvetra.at.sp.Tools {
  public interface IQueryBuilderExpression {
    string ToString();
    bool IsEmpty();
  }
}
