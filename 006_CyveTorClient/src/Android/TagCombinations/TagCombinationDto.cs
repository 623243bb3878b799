/*
 * Converts tag arrays between a transferable DTO and a TagCombination. Both directions assign the
 * same array reference rather than copying it, so changes to its elements are visible through both
 * objects.
 */
namespace CyveTor.Client.TagCombinations
{
  public class TagCombinationDto
  {
    public TagCombinationDto()
    {
    }

    public TagCombinationDto(string[] tags)
    {
      Tags = tags;
    }

    public string[] Tags { get; set; }

    public TagCombination CreateTagCombination()
    {
      return new TagCombination(Tags);
    }

    public static TagCombinationDto CreateDto(TagCombination tagCombination)
    {
      // A null combination maps to a null DTO instead of an empty one.
      if (tagCombination == null)
      {
        return null;
      }

      return new TagCombinationDto
      {
        Tags = tagCombination.Tags
      };
    }
  }

  public class TagCombination
  {
    public TagCombination(string[] tags)
    {
      Tags = tags;
    }

    public string[] Tags { get; set; }
  }
}
