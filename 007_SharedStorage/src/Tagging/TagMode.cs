/*
 * Names three tagging modes: double tag, fill blanks and overwrite.
 */
namespace Shared.Storage.Tagging
{
    public enum TagMode
    {
        DoubleTag,
        FillBlanks,
        Overwrite
    }
}
