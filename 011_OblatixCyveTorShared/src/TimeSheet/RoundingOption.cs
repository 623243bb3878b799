namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public enum RoundingOption
    {
        None,
        Up,
        Down,
        Nearest
    }
}
