/*
 * Holds one name string, given at construction and replaceable later.
 */
namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Target.ActiveTag {
  public class LastActiveTagController {
    private string name;

    public LastActiveTagController(string name) {
      Name = name;
    }

    public string Name {
      get { return name; }
      // Stores any value unchecked, including null or empty strings.
      set { name = value; }
    }
  }
}
