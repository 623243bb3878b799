namespace Oblatix.CyveTor.Shared.TimeSheet
{
    public enum TotalType
    {
        None,
        Day,
        Week,
        Month
    }
}
