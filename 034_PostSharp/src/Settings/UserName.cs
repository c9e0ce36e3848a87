/*
 * Holds a first and last name and formats both as one line of text.
 */
using PostSharp.Patterns.Threading;

namespace PostSharp.Settings
{
  [ReaderWriterSynchronized]
  public class UserName
  {
    public UserName()
    {
    }

    public UserName(string firstName, string lastName)
    {
      this.FirstName = firstName;
      this.LastName = lastName;
    }

    public string FirstName { get; set; }

    public string LastName { get; set; }

    public override string ToString()
    {
      // A null name shows as empty text, e.g. a first name "Ann" with no last name gives
      // "FirstName=Ann, LastName=".
      return $"FirstName={FirstName}, LastName={LastName}";
    }
  }
}
